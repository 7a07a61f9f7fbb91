using zentenix.lapsui.remote.client.DataPackages;
using zentenix.lapsui.remote.client.Endpoints;
using zentenix.lapsui.remote.client.JSON;
using zentenix.log;
using zentenix.system.Security;
using System.Net;
using System.Security;
using System.Runtime.Serialization;

namespace zentenix.lapsui.remote.client.DataRequests
{
    [DataContract(Name = "HandshakeRequest")]
    internal class RequestNewSession : DataRequest
    {
        protected override string ResourceIdentity => "rm-init.json";


        [DataMember(Name = "DATA", IsRequired = true)]
        public byte[] SharedSecret { get; set; }

        [DataMember(Name = "SIG", IsRequired = true)]
        public byte[] SharedSecretSignature { get; set; }

        [DataMember(Name = "Identity", IsRequired = true)]
        public string PublicKey { get; set; }

        [DataMember(Name = "IdentitySig", IsRequired = true)]
        public byte[] PublicKeySignature { get; set; }

        public RequestNewSession()
        {

        }

        protected override void LoadData()
        {
            //*********
            // Create the shared secret and encrypt it.
            //*********
            // Create a 256 byte key.
            var secret = AESLib.RandomBytes(256);

            // Encrypt the shared secret using the public key of the remote host.
            // The shared secret cannot also be signed using the client's private key because...
            // ...the 256 bytes of data would not be large enough to create a digital signature.
            SharedSecret = PublicKeyInfrastructure.EncryptKey(secret, RemoteEndpoint.PublicKey);
            SharedSecretSignature = PublicKeyInfrastructure.SignMessage(SharedSecret, LocalEndpoint.PrivateKey); // Sign the encrypted serial version.

            // Set the public key.
            PublicKey = LocalEndpoint.PublicKey;
            PublicKeySignature = PublicKeyInfrastructure.SignMessage(PublicKey, LocalEndpoint.PrivateKey).StringToBytes();
        }
        
        public override void CreateResponseForRemoteEndpoint()
        {
            Result = false;
            Message = "Failed";

            // Do not continue if anything is missing.
            if (SharedSecret == null || SharedSecretSignature == null || string.IsNullOrWhiteSpace(PublicKey) || PublicKeySignature == null)
            {
                StatusCode = System.Net.HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                return;
            }

            // Verify the signature using the public key.
            // Locate the client's public key in the collection of known clients.
            try
            {
                var remote = ClientManager.GetRemoteEndpointByPublicKey(PublicKey);
                if (!PublicKeyInfrastructure.VerifySignature(
                    SharedSecret,
                    SharedSecretSignature,
                    remote.PublicKey))
                {
                    StatusCode = System.Net.HttpStatusCode.Unauthorized;
                    StatusMessage = "Unauthorized";
                    return;
                }

                //Store the remote endpoint's public key in the session.
                Builder.Session.SetSessionProperty("PublicKey", PublicKey);

                // Store the shared secret.
                Builder.Session.SetSessionProperty("SharedSecret", SharedSecret);
            }
            catch (System.Collections.Generic.KeyNotFoundException ex_notfound)
            {
                Log.WriteException("Client not found.", ex_notfound);
                StatusCode = HttpStatusCode.Unauthorized;
                StatusMessage = "Unauthorized";
            }
        }

        protected override void ProcessResponseFromRemoteEndpoint(EncryptedJSONResource response)
        {
        }
    }
}
