/*
 * Performs the host side of a handshake with a client that has already registered. It finds the
 * client in ClientStore by ID and verifies the client's signature over its encrypted secret,
 * pre-master key and MAC using the stored public key. It then decrypts those three values with the
 * endpoint's private key. A fresh 32-byte host secret is combined with the pre-master key and
 * client secret through Encryption.GenerateMasterSecret to derive the master key. The host secret
 * and a new random 32-byte MAC are encrypted to the client's key, signed together and returned.
 * The master key and MAC are saved on the client's store entry.
 */
using zentenix.lapsui.remote.common.DataTransfer.Handshake;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;
using System.Net;
using System.Runtime.Serialization;

namespace zentenix.lapsui.remote.common.DataTransfer.Handshake
{
    [DataContract(Name = "HandshakeResponse", Namespace = "http://overlaps/v1/DataTransferSpecification")]
    [DResourceAttr("handshake.json", 100, 1)]
    public class HandshakeResponse : DataRequestHandlerBase
    {
        [DataMember(Name = "HSK", IsRequired = false, EmitDefaultValue = false)]
        public byte[] HostSecret { get; set; }

        [DataMember(Name = "HMAC", IsRequired = true)]
        public byte[] HostMAC { get; set; }

        [DataMember(Name = "CSKS", IsRequired = true)]
        public byte[] HostDataSignature { get; set; }

        protected override void ProcessRequestPayload(DataRequestBase request)
        {
            HandshakeRequest requestData = request as HandshakeRequest;
            if (requestData == null)
            {
                SetResultMessage(ResultCode.IncorrectRequestType);
                return;
            }

            if (requestData.ClientSecret.IsNullOrEmpty() || requestData.ClientUniqueID.IsNullOrEmpty() || 
                requestData.ClientMAC.IsNullOrEmpty() || requestData.ClientDataSignature.IsNullOrEmpty())
            {
                SetResultMessage(ResultCode.InsufficientData);
                return;
            }

            // Unregistered IDs are rejected before any cryptographic work is done.
            ClientStore.ClientStoreItem clientData = ClientStore.GetClient(requestData.ClientUniqueID);
            if (clientData == null)
            {
                SetResultMessage(ResultCode.ClientNotRecognised);
                return;
            }
            
            // The signature covers the three ciphertexts in this order, so the client must sign
            // them in the same order.
            if (!PublicKeyInfrastructure.VerifySignature(
                                requestData.ClientDataSignature, clientData.PublicKey, requestData.ClientSecret, requestData.PreMasterKey, requestData.ClientMAC))
            {
                SetResultMessage(ResultCode.SignatureCouldNotBeValidated);
                return;
            }

            byte[] clientSecret = PublicKeyInfrastructure.DecryptKey(requestData.ClientSecret, EndPoint.PrivateKey);
            byte[] shost = PublicKeyInfrastructure.DecryptKey(requestData.ClientMAC, EndPoint.PrivateKey);
            byte[] preMasterKey = PublicKeyInfrastructure.DecryptKey(requestData.PreMasterKey, EndPoint.PrivateKey);
            
            // An empty or null result from any decryption stops the handshake before new secrets
            // are generated.
            if (clientSecret.IsNullOrEmpty() || shost.IsNullOrEmpty() || preMasterKey.IsNullOrEmpty())
            {
                SetResultMessage(ResultCode.DecryptionFailed);
                return;
            }
            
            // The host secret is new for every handshake, so each handshake derives a different
            // master key.
            byte[] host = Encryption.GenerateSalt(32);
            byte[] masterKey = Encryption.GenerateMasterSecret(preMasterKey, clientSecret, host, 32, 10000);
            byte[] mac = Encryption.GenerateSalt(32);

            HostSecret = PublicKeyInfrastructure.EncryptKey(host, clientData.PublicKey);
            HostMAC = PublicKeyInfrastructure.EncryptKey(mac, clientData.PublicKey);
            // Both ciphertexts are signed in one signature, in the order secret then MAC.
            HostDataSignature = PublicKeyInfrastructure.SignMessages(EndPoint.PrivateKey, HostSecret, HostMAC);

            // These assignments replace any master key and MAC left on this entry by an earlier
            // handshake.
            clientData.MasterKey = masterKey;
            clientData.MessageAuthenticationCode = mac;
            
            SetResultMessage(ResultCode.OK);

            
        }
    }
}
