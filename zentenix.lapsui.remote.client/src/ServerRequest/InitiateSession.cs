using System;
using System.Collections.Generic;
using System.Net;
using zentenix.http;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.remote.client.Endpoints;
using zentenix.lapsui.remote.client.JSON;
using zentenix.system;
using zentenix.system.Security;
using System.Runtime.Serialization;
using zentenix.system.Data;
using zentenix.log;

namespace zentenix.lapsui.remote.client.ServerRequest
{
    [DataContract]
    [Obsolete]
    public class InitiateSession : DataPackageHandler
    {
        #region members

        protected override string TargetResource => "init-sessions.json";

        /// <summary>
        /// The encrypted shared key. Used only in the initiative request.
        /// </summary>
        private byte[] _sharedKey { get; set; }

        /// <summary>
        /// A signature of the shared key by the session initiator.
        /// </summary>
        private byte[] _sharedKeySignature { get; set; }

        [DataMember]
        public string ClientPublicKey { get; set; }

        #endregion members

        #region constructors

        /// <summary>
        /// Creates an InitiateSession instance for the session initiator.
        /// </summary>
        /// <param name="session"></param>
        public InitiateSession(UserSession session) : base(session)
        {
            // Create a 256 byte key and store it in the session.
            var sharedKey = AESLib.RandomBytes(256);
            Session.SetSessionProperty("sharedkey", sharedKey);

            // Encrypt the shared key using the public key of the remote host.
            _sharedKey = PublicKeyInfrastructure.EncryptKey(sharedKey, RemoteManagementClient.HostPublicKey);

            // Create a digital signature of the shared key.
            _sharedKeySignature = PublicKeyInfrastructure.SignMessage(sharedKey, RemoteManagementClient.ClientPrivateKey);

            // Create a new public key for the client for this session.
            var publicKey = PublicKeyInfrastructure.NewPublicKey(RemoteManagementClient.ClientPrivateKey);
            ClientPublicKey = publicKey;
        }

        /// <summary>
        /// Creates an InitiateSession instance for the remote host.
        /// </summary>
        /// <param name="session"></param>
        public InitiateSession(UserSession session, HttpListenerRequest request) : base(session, request)
        {

        }

        #endregion constructors

        protected override Dictionary<string, string> GetAdditionalPostVariables()
        {
            return new Dictionary<string, string>()
            {
                { "sk", Encryption.BytesToBase64String(_sharedKey) },
                { "sig", Encryption.BytesToBase64String(_sharedKeySignature) }
            };
        }

        protected override void PreDeserialization(RequestData requestData, string privateKey)
        {
            var encryptedSharedKey = requestData.GetString("sk");
            var sharedKeySignature = requestData.GetString("sig");
            if (string.IsNullOrWhiteSpace(encryptedSharedKey)) throw new NullReferenceException("encryptedSharedKey");
            if (string.IsNullOrWhiteSpace(sharedKeySignature)) throw new NullReferenceException("sharedKeySignature");

            var sharedKey = PublicKeyInfrastructure.DecryptKey(Encryption.Base64StringToBytes(encryptedSharedKey), privateKey);
            Session.SetSessionProperty("sharedkey", sharedKey);
            _sharedKeySignature = Encryption.Base64StringToBytes(sharedKeySignature);
        }

        protected override void PostDeserialization(DataPackageHandler requestData, string privateKey)
        {
            var initiatorRequest = requestData as InitiateSession;
            if (initiatorRequest == null) throw new NullReferenceException("Invalid request");

            // Only accept the public key of a known client.
            var remote = ClientManager.GetRemoteEndpointByPublicKey(initiatorRequest.ClientPublicKey);

            // Only accept a shared key signed by that client.
            if (!PublicKeyInfrastructure.VerifySignature(Session.GetSessionProperty<byte[]>("sharedkey"), _sharedKeySignature, remote.PublicKey))
            {
                Session.ClearSessionProperty("sharedkey");
                throw new InvalidOperationException("Shared key signature could not be verified.");
            }
            Session.SetSessionProperty("clientkey", remote.PublicKey);
        }

        protected override void PrepareResponse(out EncryptedJSONResource response, string privateKey)
        {
            response = new InitiateSessionResponse();
        }

        protected override void ProcessResponse(string reponseData, string hostPublicKey)
        {
        }
    }
}
