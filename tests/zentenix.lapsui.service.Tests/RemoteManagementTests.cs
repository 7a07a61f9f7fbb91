using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.remote.common;
using zentenix.lapsui.remote.common.DataTransfer;
using zentenix.lapsui.remote.common.DataTransfer.ClientRegistration;
using zentenix.lapsui.remote.common.DataTransfer.Handshake;
using zentenix.system;
using zentenix.system.Security;
using EndPoint = zentenix.lapsui.remote.common.EndPoint;

namespace zentenix.lapsui.service.Tests
{
    /// <summary>
    /// The settings of a data folder for a service started apart, written in an AppDomain of its
    /// own so the fixture's database stays this domain's.
    /// </summary>
    public class RemoteDataFolder : MarshalByRefObject
    {
        public void Prepare(string folder, int httpPort, int managementPort)
        {
            Directory.CreateDirectory(folder);
            DatabaseSettings.SetDatabaseFilename(Path.Combine(folder, "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            Initialise.SetDefaults();
            ActiveDirectory.SetLDAPCredentials("Administrator@" + ServiceFixture.Domain, "Test#Admin2024");
            WebHost.HostIPAddress = "127.0.0.1";
            WebHost.HTTPPort = httpPort;
            RemoteManagementClient.RemoteManagementEnabled = true;
            RemoteManagementClient.ManagementPort = managementPort;
            RemoteManagementClient.RemoteServerIPs = "127.0.0.1";
            File.WriteAllText(Path.Combine(folder, "host.config"), "127.0.0.1\r\n");
        }

        /// <summary>The public key the service made for itself and stored, as an administrator reads it.</summary>
        public string HostPublicKey() => RemoteManagementClient.ClientPublicKey;
    }

    /// <summary>
    /// The remote management port ServiceHandler adds when enabled, answering a client of
    /// zentenix.lapsui.remote.common's exchange (as tests/zentenix.lapsui.remote.Tests drives it).
    /// </summary>
    [Collection("service")]
    public class RemoteManagementTests
    {
        private readonly ServiceFixture service;

        public RemoteManagementTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static string ReadShared(string path)
        {
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Mono's TLS turns down a key whose stored CRT values or private exponent begin with a zero
        /// byte (about one key in sixty); such a key is made again. These are the ends of P, Q, DP, DQ,
        /// InverseQ and D in a 2048-bit PVK file.
        /// </summary>
        private static bool MonoTlsTakesKey(byte[] pvk) => new[] { 428, 556, 684, 812, 940, 1196 }.All(end => pvk[end - 1] != 0);

        private static string Run(string file, string arguments)
        {
            using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// The service, started by mono-service on a data folder with remote management enabled,
        /// hands its stored key pair to the exchange: a client holding its public key registers,
        /// shakes hands and sends a message in the session.
        /// </summary>
        [Fact]
        public void ManagementPort_RegistersAClientAndHoldsASession()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "bin"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            string bin = Path.Combine(root, "zentenix.lapsui.service", "bin", "Debug", "net48");
            string data = Path.Combine(service.Folder, "remote");
            int httpPort = ServiceFixture.FreePort(), managementPort = ServiceFixture.FreePort();

            AppDomain domain = AppDomain.CreateDomain("remote data folder", null, AppDomain.CurrentDomain.SetupInformation);
            var folder = (RemoteDataFolder)domain.CreateInstanceAndUnwrap(typeof(RemoteDataFolder).Assembly.FullName, typeof(RemoteDataFolder).FullName);
            folder.Prepare(Path.Combine(data, "OVERLAPS"), httpPort, managementPort);

            // Mono's HttpListener takes the management port's certificate from these files; the client trusts it.
            string mono = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono");
            string cer = Path.Combine(mono, "httplistener", managementPort + ".cer"), pvk = Path.Combine(mono, "httplistener", managementPort + ".pvk"), pem = Path.Combine(data, "key.pem");
            Directory.CreateDirectory(Path.GetDirectoryName(cer));
            Directory.CreateDirectory(Path.Combine(mono, "new-certs", "Trust"));
            do
            {
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1/O=" + Guid.NewGuid().ToString("N") + " -addext subjectAltName=IP:127.0.0.1 -keyout \"" + pem + "\" -outform DER -out \"" + cer + "\"");
                Run("openssl", "rsa -in \"" + pem + "\" -outform PVK -pvk-none -out \"" + pvk + "\"");
            }
            while (!MonoTlsTakesKey(File.ReadAllBytes(pvk)));
            string trusted = Path.Combine(mono, "new-certs", "Trust", Run("openssl", "x509 -inform DER -in \"" + cer + "\" -noout -hash").Trim() + ".0");
            Run("openssl", "x509 -inform DER -in \"" + cer + "\" -out \"" + trusted + "\"");

            string script = "mount --bind \"$DATA\" \"/usr/share/Fabrikam Works\" && cd \"$ROOT\" && " +
                "PATH=\"$ROOT/stubs/bin:$PATH\" MONO_IOMAP=all LD_LIBRARY_PATH=\"$ROOT/stubs/httpapi:$ROOT/stubs/ncrypt\" " +
                "exec mono-service --no-daemon -l:\"$DATA/svc.lock\" -n:OVERLAPSProTrial -d:\"$BIN\" \"$BIN/zentenix.lapsui.service.exe\"";
            var psi = new ProcessStartInfo("unshare", "-m bash -c '" + script + "'") { UseShellExecute = false };
            psi.EnvironmentVariables["DATA"] = data;
            psi.EnvironmentVariables["ROOT"] = root;
            psi.EnvironmentVariables["BIN"] = bin;
            Process host = Process.Start(psi);
            try
            {
                string hostUri = "https://127.0.0.1:" + managementPort + "/";
                for (int i = 0; i < 120 && !Listening(managementPort); i++) Thread.Sleep(500);
                // The port is bound before start-up has finished: wait for the service to say so.
                string log = Path.Combine(data, "OVERLAPS", "overlaps.log");
                for (int i = 0; i < 120 && !(File.Exists(log) && ReadShared(log).Contains("Service Startup Completed.")); i++) Thread.Sleep(500);
                string hostPublicKey = folder.HostPublicKey();
                Assert.False(string.IsNullOrEmpty(hostPublicKey));

                PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
                EndPoint.PrivateKey = privateKey;
                EndPoint.PublicKey = publicKey;
                var token = new RegistrationInformation() { HostPublicKey = hostPublicKey, HostURI = hostUri, OneTimePassword = Encryption.GenerateSalt(32) };
                Assert.True(Task.Run(() => MessageChainHandler.InitialiseNewClient(Encryption.BytesToBase64String(token.Serialize("workers")), "workers", "https://127.0.0.1:1/")).Result);

                Assert.True(HandshakeRequest.IsHandshakeRequired(hostUri));
                Assert.True(Task.Run(() => new HandshakeRequest(hostPublicKey, ClientConnectionInfo.UniqueID).Send(hostUri)).Result);
                Assert.False(HandshakeRequest.IsHandshakeRequired(hostUri));
                var message = new RegisterClientRequest("https://127.0.0.1:1/", hostPublicKey, Encryption.GenerateSalt(32));
                Assert.Equal(MessageChainHandler.MessageResult.Success, Task.Run(() => MessageChainHandler.SendMessage(hostUri, message)).Result);
            }
            finally
            {
                string pid = File.Exists(Path.Combine(data, "svc.lock")) ? File.ReadAllText(Path.Combine(data, "svc.lock")).Trim() : null;
                if (!string.IsNullOrEmpty(pid)) Run("kill", "-TERM " + pid);
                if (!host.WaitForExit(60000)) host.Kill();
                AppDomain.Unload(domain);
                foreach (string file in new[] { cer, pvk, trusted }) File.Delete(file);
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using (var client = new TcpClient()) { client.Connect(IPAddress.Loopback, port); return true; }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
