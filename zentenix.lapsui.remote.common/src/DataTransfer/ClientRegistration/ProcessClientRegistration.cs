/*
 * Handles a client registration on the host side. It checks the incoming RegisterClientRequest,
 * decrypts the one-time token with this endpoint's private key, verifies the client's signature
 * over the encrypted token and validates the token through OTPCache. If every check passes, it
 * creates a random 32-byte client ID. The ID is encrypted to the client's public key and signed
 * with the endpoint's key, and the host ID is encrypted the same way; both are returned in the
 * serialized fields. The client's key, its plain ID and its URI are added to ClientStore. Each
 * failed check sets a result code or a 400 status and returns before the store is touched.
 */
using zentenix.lapsui.remote.common.DataTransfer.ClientRegistration;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;

namespace zentenix.lapsui.remote.common.DataTransfer.ClientRegistration
{
    [DataContract(Name = "RegisterClientResponse", Namespace = "http://overlaps/v1/DataTransferSpecification")]
    [DResourceAttr("register.json", 100, 1)]
    public class ProcessClientRegistration : DataRequestHandlerBase
    {
        [DataMember(Name = "HUID", IsRequired = true)]
        public byte[] HostUniqueID { get; set; }

        [DataMember(Name = "UCID", IsRequired = false, EmitDefaultValue = false)]
        public byte[] UniqueClientID { get; set; }

        [DataMember(Name = "UCIDS", IsRequired = false, EmitDefaultValue = false)]
        public byte[] UniqueClientIDSignature { get; set; }

        protected override void ProcessRequestPayload(DataRequestBase request)
        {
            RegisterClientRequest requestData = request as RegisterClientRequest;
            if (requestData == null)
            {
                SetResultMessage(ResultCode.IncorrectRequestType);
                return;
            }

            if (requestData.ClientPublicKey.IsNullOrEmpty() || requestData.OneTimeToken.IsNullOrEmpty() || requestData.OTPSignature.IsNullOrEmpty())
            {
                SetResultMessage(ResultCode.InsufficientData);
                return;
            }

            string clientPublicKey = Encryption.BytesToString(requestData.ClientPublicKey);
            // A null result means the token could not be decrypted with this host's key.
            byte[] otp = PublicKeyInfrastructure.DecryptKey(requestData.OneTimeToken, EndPoint.PrivateKey);
            if (otp == null)
            {
                SetResultMessage(ResultCode.DecryptionFailed);
                return;
            }
            // The signature is checked against the encrypted token bytes, not the decrypted OTP,
            // because the client signs the ciphertext.
            if (!PublicKeyInfrastructure.VerifySignature(requestData.OneTimeToken, requestData.OTPSignature, clientPublicKey))
            {
                SetResultMessage(ResultCode.SignatureCouldNotBeValidated);
                return;
            }
            // Any result other than BadSource or Expired falls through and is treated as a valid
            // token.
            OTPCache.OTPValidationResult otpValidation = OTPCache.ValidateOTP(otp);
            if (otpValidation == OTPCache.OTPValidationResult.BadSource)
            {
                // These two rejections set the HTTP fields directly instead of going through
                // SetResultMessage.
                StatusCode = HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                Message = "Invalid Request Source";
                return;
            }
            if (otpValidation == OTPCache.OTPValidationResult.Expired)
            {
                StatusCode = HttpStatusCode.BadRequest;
                StatusMessage = "Bad Request";
                Message = "Request Expired";
                return;
            }

            // The host's own ID is encrypted to the client's key, so only that client can read it.
            HostUniqueID = PublicKeyInfrastructure.EncryptKey(ClientConnectionInfo.UniqueID, clientPublicKey);
            
            byte[] clientUniqueID = Encryption.GenerateSalt(32);
            UniqueClientID = PublicKeyInfrastructure.EncryptKey(clientUniqueID, clientPublicKey);
            // The signature covers the encrypted ID, which is what the requesting side verifies
            // before it decrypts.
            UniqueClientIDSignature = PublicKeyInfrastructure.SignMessage(UniqueClientID, EndPoint.PrivateKey);

            // The URI was AES-encrypted by the client using the OTP as the key, so the decrypted
            // OTP recovers it.
            string uri = Encryption.BytesToString(AESLib.Decrypt(requestData.ClientURI, otp, true));

            // The store keeps the plaintext ID, and later handshakes look clients up by it.
            ClientStore.AddClient(clientUniqueID, clientPublicKey, uri);

            SetResultMessage(ResultCode.OK);
            Message = null;
            
        }

    }
}
