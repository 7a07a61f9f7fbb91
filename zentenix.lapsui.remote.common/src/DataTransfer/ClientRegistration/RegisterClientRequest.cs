/*
 * Builds and sends a registration request on the client side, then checks the host's reply. The
 * constructor takes this client's URI, the remote host's public key and a one-time token. LoadData
 * encrypts the token to the remote key, signs that ciphertext with this endpoint's private key,
 * and AES-encrypts the URI with the token as key. ProcessResponseFromRemoteEndpoint accepts only a
 * signed OK reply. It then decrypts both IDs, stores its own assigned ID and session, and records
 * the remote host in ClientStore.
 */
using System;
using System.Net;
using System.Runtime.Serialization;
using zentenix.http;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.Security;

namespace zentenix.lapsui.remote.common.DataTransfer.ClientRegistration
{
    [DataContract(Name = "RegisterClientRequest", Namespace = "http://overlaps/v1/DataTransferSpecification")]
    public class RegisterClientRequest : DataRequestBase
    {
        private readonly string clientUri;
        private readonly string remotePublicKey;
        private readonly byte[] oneTimePassword;

        protected override string ResourceID => "register.json";

        [DataMember(Name = "CPBK", IsRequired = true)]
        public byte[] ClientPublicKey { get; set; }

        [DataMember(Name = "OTP", IsRequired = true)]
        public byte[] OneTimeToken { get; set; }

        [DataMember(Name = "OTPS", IsRequired = true)]
        public byte[] OTPSignature { get; set; }

        [DataMember(Name = "CURI", IsRequired = true)]
        public byte[] ClientURI { get; set; }

        /// <summary>
        /// The parameterless form leaves the key and token null, so calling LoadData on such an
        /// instance throws.
        /// </summary>
        public RegisterClientRequest() { }
        public RegisterClientRequest(string clientUri, string remotePublicKey, byte[] otp) : this()
        {
            this.clientUri = clientUri;
            this.remotePublicKey = remotePublicKey;
            this.oneTimePassword = otp;
        }

        protected override void LoadData()
        {
            if (String.IsNullOrWhiteSpace(remotePublicKey)) { throw new NullReferenceException("Remote Public Key"); }
            if (oneTimePassword == null) { throw new NullReferenceException("OTP"); }
            
            // The public key is sent as plain bytes because the host needs it to verify and
            // encrypt.
            ClientPublicKey = Encryption.StringToBytes(EndPoint.PublicKey); //no encryption necesary
            OneTimeToken = PublicKeyInfrastructure.EncryptKey(oneTimePassword, remotePublicKey);
            OTPSignature = PublicKeyInfrastructure.SignMessage(OneTimeToken, EndPoint.PrivateKey);
            ClientURI = AESLib.Encrypt(Encryption.StringToBytes(clientUri), oneTimePassword, true);
                
        }

        protected override bool ProcessResponseFromRemoteEndpoint(DataTransferBase response)
        {
            ProcessClientRegistration responseData = response as ProcessClientRegistration;

            if (responseData == null)
            {
                return false;
            }
            if (responseData.StatusCode != HttpStatusCode.OK)
            {
                return false;
            }

            // The signature on the encrypted ID is checked before anything is decrypted or stored.
            if (!PublicKeyInfrastructure.VerifySignature(responseData.UniqueClientID, responseData.UniqueClientIDSignature, remotePublicKey))
            {
                return false;
            }

            // The decrypted host ID becomes the key under which the remote host is stored.
            byte[] clientUID = PublicKeyInfrastructure.DecryptKey(responseData.HostUniqueID, EndPoint.PrivateKey);

            // The ID the host assigned to this client becomes the local connection identity.
            ClientConnectionInfo.UniqueID = PublicKeyInfrastructure.DecryptKey(responseData.UniqueClientID, EndPoint.PrivateKey);
            ClientConnectionInfo.SetSessionData(SessionID);

            // The remote host is recorded with its public key and the base URI this request was
            // sent to.
            ClientStore.AddClient(clientUID, remotePublicKey, this.BaseRequestURI);

            return true;
        }

    }
}
