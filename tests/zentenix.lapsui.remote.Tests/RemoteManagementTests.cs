/*
 * Runs remote management end to end across two AppDomains. RemoteFixture starts a ManagementServer
 * in a second domain and reaches it through a remoting proxy; this domain acts as the client with
 * its own key pair in EndPoint. Because the fixture is shared by the whole class, the host's
 * client store and one-time passwords build up across tests, so each test that needs a client
 * registers a new one. The tests cover registration, the handshake and an encrypted message chain
 * request, refusal of a disallowed address, rejection of a tampered handshake, and an
 * InitiateSession post to a plain HttpListener.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.remote.client.ServerRequest;
using zentenix.lapsui.remote.common;
using zentenix.lapsui.remote.common.DataTransfer;
using zentenix.lapsui.remote.common.DataTransfer.ClientRegistration;
using zentenix.lapsui.remote.common.DataTransfer.Handshake;
using zentenix.system.Security;
using EndPoint = zentenix.lapsui.remote.common.EndPoint;

namespace zentenix.lapsui.remote.Tests
{
    /// <summary>
    /// The host runs in a second AppDomain; this domain is the client, with its own key pair.
    /// </summary>
    public class RemoteFixture : IDisposable
    {
        /// <summary>
        /// Encrypts each registration token; the tests use it again to open tokens on the client
        /// side.
        /// </summary>
        public const string Password = "token password";
        /// <summary>
        /// The address the client reports for itself at registration; nothing in these tests
        /// listens on it.
        /// </summary>
        public const string ClientUri = "https://127.0.0.1:1/";

        private readonly AppDomain serverDomain;
        public readonly ManagementServer Server;

        public RemoteFixture()
        {
            // The new domain gets this domain's setup, so it resolves the same assemblies; its
            // static stores and keys are separate from this one's.
            serverDomain = AppDomain.CreateDomain("management host", null, AppDomain.CurrentDomain.SetupInformation);
            // The call returns a proxy, so every call on Server runs in the host's domain.
            Server = (ManagementServer)serverDomain.CreateInstanceAndUnwrap(typeof(ManagementServer).Assembly.FullName, typeof(ManagementServer).FullName);
            Server.Start();

            // These keys are set in this domain only, so they become the client's keys and leave
            // the host's untouched.
            PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
            EndPoint.PrivateKey = privateKey;
            EndPoint.PublicKey = publicKey;
        }

        /// <summary>
        /// Registers this client with a fresh token and returns the ID the host issued.
        /// </summary>
        public byte[] Register()
        {
            // A new token each time, so each registration uses an unused one-time password.
            string token = Server.NewRegistrationToken(Password);
            // The async call is waited on through Task.Run and Result, so the test thread blocks
            // until registration finishes.
            Assert.True(Task.Run(() => MessageChainHandler.InitialiseNewClient(token, Password, ClientUri)).Result);
            // The host-issued ID that registration stored in the client's connection info.
            return ClientConnectionInfo.UniqueID;
        }

        public void Dispose()
        {
            // The host is stopped and its certificate files deleted while its domain still exists;
            // unloading comes last.
            Server.Stop();
            AppDomain.Unload(serverDomain);
        }
    }

    public class RemoteManagementTests : IClassFixture<RemoteFixture>
    {
        private readonly RemoteFixture remote;
        private ManagementServer Server => remote.Server;

        public RemoteManagementTests(RemoteFixture remote) { this.remote = remote; }

        [Fact]
        public void Client_RegistersHandshakesAndSendsAnEncryptedRequest_OverTheManagementPort()
        {
            // After registration, each end holds the other's public key.
            byte[] clientId = remote.Register();
            Assert.Equal(EndPoint.PublicKey, Server.ClientPublicKey(clientId));
            Assert.Equal(Server.HostPublicKey, ClientStore.GetClientByRemoteUri(Server.HostUri).PublicKey);

            // The handshake opens a session: both ends hold the same master key.
            Assert.True(HandshakeRequest.IsHandshakeRequired(Server.HostUri));
            // Once the handshake succeeds, no further handshake is needed for this host.
            Assert.True(Task.Run(() => new HandshakeRequest(Server.HostPublicKey, clientId).Send(Server.HostUri)).Result);
            Assert.False(HandshakeRequest.IsHandshakeRequired(Server.HostUri));
            byte[] masterKey = Server.ClientMasterKey(clientId);
            Assert.Equal(32, masterKey.Length);
            // The host's master key for this client must match the client's key for its only
            // session.
            Assert.Equal(masterKey, ClientConnectionInfo.Sessions.Values.Single().MasterKey);

            // Within it, the message chain sends an encrypted request: a one-time password under
            // the host's key, the client address under that password.
            var next = RegistrationInformation.Deserialize(Convert.FromBase64String(Server.NewRegistrationToken(RemoteFixture.Password)), RemoteFixture.Password);
            var request = new RegisterClientRequest(RemoteFixture.ClientUri, next.HostPublicKey, next.OneTimePassword);
            Assert.Equal(MessageChainHandler.MessageResult.Success, Task.Run(() => MessageChainHandler.SendMessage(Server.HostUri, request)).Result);
            // The host no longer validates the one-time password after the request used it.
            Assert.False(Server.OtpUnused(next.OneTimePassword));
            // The request registered the client again under a new ID, kept with the same public
            // key.
            Assert.NotEqual(clientId, ClientConnectionInfo.UniqueID);
            Assert.Equal(EndPoint.PublicKey, Server.ClientPublicKey(ClientConnectionInfo.UniqueID));
        }

        [Fact]
        public void Request_FromAnAddressOutsideTheAllowedList_IsRefused()
        {
            // The token is made while loopback is still allowed, because making it does not
            // involve the allowed list.
            string token = Server.NewRegistrationToken(RemoteFixture.Password);
            var info = RegistrationInformation.Deserialize(Convert.FromBase64String(token), RemoteFixture.Password);
            Server.AllowOnly("192.0.2.1");
            try
            {
                // Registration fails when its request is refused.
                Assert.False(Task.Run(() => MessageChainHandler.InitialiseNewClient(token, RemoteFixture.Password, RemoteFixture.ClientUri)).Result);
            }
            finally
            {
                Server.AllowOnly("127.0.0.1");
            }
            // Nothing reached the registration: the one-time password is still unused.
            Assert.True(Server.OtpUnused(info.OneTimePassword));
        }

        [Fact]
        public void TamperedHandshake_IsRefused_AndNoKeyIsStored()
        {
            byte[] clientId = remote.Register();
            var handshake = new HandshakeRequest(Server.HostPublicKey, clientId);
            // The builder is set up before Build, which produces the JSON that would normally be
            // sent.
            handshake.InitializeBuilder(null, null);
            string json = handshake.Build();

            // One byte of the encrypted client secret changed after it was signed.
            string tampered = Regex.Replace(json, "\"CSK\":\\[(\\d+)", m => "\"CSK\":[" + ((int.Parse(m.Groups[1].Value) + 1) % 256));
            // Checks that the pattern matched and the JSON really changed.
            Assert.NotEqual(json, tampered);

            using (var client = new HttpClient())
            {
                // The tampered JSON is sent as form field d, ASCII-encoded, then base64 and
                // URL-escaped.
                var content = new StringContent("d=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.ASCII.GetBytes(tampered))));
                HttpResponseMessage response = Task.Run(() => client.PostAsync(Server.HostUri + "handshake.json", content)).Result;
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Contains("\"Message\":\"Request could not be validated.\"", response.Content.ReadAsStringAsync().Result);
            }
            // No session key is stored for the client after the refused handshake.
            Assert.Null(Server.ClientMasterKey(clientId));
        }

        [Fact]
        public void RemoteClientInitiateSession_PostsToItsTargetResource()
        {
            // This test uses a database of its own in a temp folder, because the client keys, host
            // key and remote URI are read from stored settings.
            string folder = Path.Combine(Path.GetTempPath(), "remoteclient-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            DatabaseSettings.SetDatabaseFilename(Path.Combine(folder, "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
            RemoteManagementClient.SetClientKeys(privateKey, publicKey);
            // A host key pair made here; only its public half is stored, and the private half is
            // used below to process the request as the host.
            PublicKeyInfrastructure.GenerateKeyPair(out string hostPrivateKey, out string hostPublicKey);
            zentenix.lapsui.db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "HostPublicKey", hostPublicKey);
            // Binding to port 0 gets a free port from the system; it is released so HttpListener
            // can take it.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            RemoteManagementClient.RemoteURI = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(RemoteManagementClient.RemoteURI);
                listener.Start();
                // The listener waits for the request before it is sent, so the request cannot
                // arrive unnoticed.
                Task<HttpListenerContext> received = listener.GetContextAsync();
                var clientSession = new zentenix.http.UserSession("remote", "127.0.0.1", null);
                Task sent = Task.Run(() => new InitiateSession(clientSession).SendRequest(privateKey));
                // The request must arrive before the sending task ends, so a send that fails at
                // once fails here.
                Assert.Same(received, Task.WhenAny(received, sent).Result);
                HttpListenerContext context = received.Result;
                string path = context.Request.Url.AbsolutePath;

                // The host end reads the shared key and the message under it; only the client lookup fails, as no client is known here.
                var hostSession = new zentenix.http.UserSession("host", "127.0.0.1", null);
                // The host side reads the request with the host private key. It is expected to
                // throw KeyNotFoundException, as this domain knows no client.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => new InitiateSession(hostSession, context.Request).ProcessRequestAndGetResponse(hostPrivateKey));
                // Both session objects end up with the same shared key.
                Assert.Equal(clientSession.GetSessionProperty<byte[]>("sharedkey"), hostSession.GetSessionProperty<byte[]>("sharedkey"));
                // Closing the response lets the client's SendRequest finish, so the wait that
                // follows can end.
                context.Response.Close();
                sent.Wait();
                Assert.Equal("/init-sessions.json", path);
            }
        }
    }
}
