/*
 * Client side of the key exchange. The request carries three fresh random 32-byte values, each
 * encrypted with the host's public key and signed together with this endpoint's private key. The
 * host answers with its own secret and MAC, encrypted to this endpoint and signed. After checking
 * that signature, the client derives the master key from the pre-master key, client secret and
 * host secret. It stores the key with both MACs under the session cookie ID in
 * ClientConnectionInfo.
 */
using System;
using System.Runtime.Serialization;

using zentenix.system.ExtensionMethods;
using zentenix.system.Security;

namespace zentenix.lapsui.remote.common.DataTransfer.Handshake
{
    [DataContract(Name = "HandshakeRequest", Namespace = "http://overlaps/v1/DataTransferSpecification")]
    public class HandshakeRequest : DataRequestBase
    {
        /// <summary>
        /// Set only by the two-argument constructor. An instance built by the deserialiser has
        /// none, so only a locally constructed request can run LoadData or check a reply.
        /// </summary>
        readonly string remotePublicKey;

        /// <summary>
        /// Plain-text copies kept between LoadData and the reply. The serialised properties hold
        /// only the encrypted forms.
        /// </summary>
        byte[] clientSecret;
        byte[] preMasterKey;
        byte[] clientMac;

        protected override string ResourceID
        {
            get
            {
                return "handshake.json";
            }
        }

        [DataMember(Name = "UID", IsRequired = true)]
        public byte[] ClientUniqueID { get; set; }

        [DataMember(Name = "CSK", IsRequired = true)]
        public byte[] ClientSecret { get; set; }

        [DataMember(Name = "CPMK", IsRequired = true)]
        public byte[] PreMasterKey { get; set; }

        [DataMember(Name = "CMAC", IsRequired = true)]
        public byte[] ClientMAC { get; set; }

        [DataMember(Name = "CSKS", IsRequired = true)]
        public byte[] ClientDataSignature { get; set; }        
        
        public HandshakeRequest() : base() { }

        public HandshakeRequest(string remotePublicKey, byte[] clientUniqueId) : this()
        {
            this.remotePublicKey = remotePublicKey;
            this.ClientUniqueID = clientUniqueId;
        }

        public static bool IsHandshakeRequired(string baseUri)
        {
            string sessionId = StaticData.GetSessionId(baseUri);

            // Without a session cookie for this host there is no session ID to store keys under,
            // so a handshake is needed.
            if (String.IsNullOrWhiteSpace(sessionId))
            {
                return true;
            }

            // GetSession also drops entries older than 30 minutes, so a stale session forces a new
            // handshake.
            var session = ClientConnectionInfo.GetSession(sessionId);

            if (session == null)
            {
                return true;
            }

            return false;
        }

        protected override void LoadData()
        {
            if (String.IsNullOrWhiteSpace(remotePublicKey))
            {
                throw new NullReferenceException("Remote Public Key");
            }

            if(ClientUniqueID == null)
            {
                throw new NullReferenceException("Client Unique ID");
            }

            clientSecret = Encryption.GenerateSalt(32);
            preMasterKey = Encryption.GenerateSalt(32);
            clientMac = Encryption.GenerateSalt(32);

            ClientSecret = PublicKeyInfrastructure.EncryptKey(clientSecret, remotePublicKey);
            PreMasterKey = PublicKeyInfrastructure.EncryptKey(preMasterKey, remotePublicKey);
            ClientMAC = PublicKeyInfrastructure.EncryptKey(clientMac, remotePublicKey);

            // The signature covers the three ciphertexts in this order, and the host must verify
            // them in the same order.
            ClientDataSignature = PublicKeyInfrastructure.SignMessages(EndPoint.PrivateKey, ClientSecret, PreMasterKey, ClientMAC);
        }

        protected override bool ProcessResponseFromRemoteEndpoint(DataTransferBase response)
        {
            HandshakeResponse resp = response as HandshakeResponse;

            if (resp == null)
            {
                return false;
            }

            if (String.IsNullOrWhiteSpace(SessionID))
            {
                return false;
            }

            if (resp.HostSecret.IsNullOrEmpty() || resp.HostMAC.IsNullOrEmpty() || resp.HostDataSignature.IsNullOrEmpty())
            {
                return false;
            }

            // Verified with the host's public key before decrypting, so values that are unsigned
            // or altered are rejected without being used.
            if (!PublicKeyInfrastructure.VerifySignature(resp.HostDataSignature, remotePublicKey, resp.HostSecret, resp.HostMAC))
            {
                return false;
            }

            byte[] hostSecret = PublicKeyInfrastructure.DecryptKey(resp.HostSecret, EndPoint.PrivateKey);
            byte[] hostMac = PublicKeyInfrastructure.DecryptKey(resp.HostMAC, EndPoint.PrivateKey);
            // Needs LoadData to have run on this same instance, because the plain pre-master key
            // and client secret exist only here.
            byte[] masterKey = Encryption.GenerateMasterSecret(preMasterKey, clientSecret, hostSecret);

            // The plain secrets are dropped once the master key exists. clientMac is kept and
            // stored as the local MAC.
            preMasterKey = null;
            clientSecret = null;

            // Reusing an existing session ID overwrites its keys and restarts the 30-minute
            // window.
            ClientConnectionInfo.SetSessionData(SessionID, masterKey, clientMac, hostMac);

            return true;
        }
    }
}
