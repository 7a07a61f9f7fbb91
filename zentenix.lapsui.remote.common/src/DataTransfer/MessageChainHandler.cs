/*
 * Entry points for setting up an endpoint and sending messages. A new client redeems a
 * password-protected registration token by sending a RegisterClientRequest to the host URI inside
 * it. A registered client or a host instead seeds ClientConnectionInfo.UniqueID and ClientStore
 * with its known peers. SendMessage depends on that seeding: it looks the target up in
 * ClientStore, runs a handshake first when no live session exists for that URI, then sends the
 * message.
 */
using System;
using System.Threading.Tasks;

using zentenix.log;
using zentenix.lapsui.remote.common.DataTransfer.ClientRegistration;
using zentenix.lapsui.remote.common.DataTransfer.Handshake;
using zentenix.system.Security;

namespace zentenix.lapsui.remote.common.DataTransfer
{
    public static class MessageChainHandler
    {
        public enum MessageResult
        {            
            Success,
            GenericFail,
            HandshakeFailed,
            ClientNotFound
        }

        public static bool InitialiseNewClient(string otp, string otpPassword, string clientUri)
        {
            RegistrationInformation registrationInfo;

            try
            {
                // The token is Base64 text decrypted with otpPassword. A wrong password or a
                // damaged token throws here and yields false.
                registrationInfo = RegistrationInformation.Deserialize(Encryption.Base64StringToBytes(otp), otpPassword);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception reading OTP for client registration. Data may be invalid", ex);
                return false;
            }

            // The token supplies the host's URI, public key and one-time password. clientUri is
            // the address this client registers for itself.
            RegisterClientRequest registrationRequest = new RegisterClientRequest(clientUri, registrationInfo.HostPublicKey, registrationInfo.OneTimePassword);

            // Runs the async send synchronously and returns its outcome.
            bool result = registrationRequest.Send(registrationInfo.HostURI).GetAwaiter().GetResult();

            if (!result)
            {
                return false;
            }

            return true;
        }

        public static void InitialiseRegisteredClient(byte[] uniqueId, byte[] hostUniqueId, string hostRemoteUri, string hostPublicKey)
        {
            // Only one unique ID is held per process, so calling this or InitialiseHost again
            // replaces it.
            ClientConnectionInfo.UniqueID = uniqueId;
            ClientStore.AddClient(hostUniqueId, hostPublicKey, hostRemoteUri);
        }

        public static void InitialiseHost(byte[] uniqueId, params ClientStore.ClientStoreItem[] clients)
        {
            ClientConnectionInfo.UniqueID = uniqueId;

            if (clients != null)
            {
                // An item whose ID is already stored replaces the earlier entry.
                foreach (var item in clients)
                {
                    ClientStore.AddClient(item.UniqueID, item.PublicKey, item.ClientUri);
                }
            }
        }

        /// <summary>
        /// Sends a message to an endpoint.
        /// </summary>
        /// <typeparam name="T">The type of message being sent. Must inherit from DataRequestBase</typeparam>
        /// <param name="endPointUri">The uri of the endpoint to which the message will be sent</param>
        /// <param name="message">The message object</param>
        /// <returns>A value from the MessageResult enum</returns>
        public static async Task<MessageResult> SendMessage<T>(string endPointUri, T message) where T : DataRequestBase
        {
            if (message is HandshakeRequest)
            {
                // This method starts handshakes itself when one is needed.
                throw new InvalidOperationException("Do not use Send Message to send handshake requests.");
            }

            // The URI must match a stored ClientUri, ignoring case. It is also the base for the
            // cookie lookup and both sends, so it must be absolute or the Uri constructor throws.
            var client = ClientStore.GetClientByRemoteUri(endPointUri);

            if (client == null)
            {
                return MessageResult.ClientNotFound;
            }

            string remotePublicKey = client.PublicKey;

            // For example, the first message to a host finds no session cookie and runs a
            // handshake. A second message within 30 minutes of that handshake finds the session
            // and skips it.
            if (HandshakeRequest.IsHandshakeRequired(endPointUri))
            {
                HandshakeRequest handshakeRequest = new HandshakeRequest(remotePublicKey, ClientConnectionInfo.UniqueID);
                bool handshakeResult = await handshakeRequest.Send(endPointUri);
                if (!handshakeResult)
                {
                    return MessageResult.HandshakeFailed;
                }
            }

            // A failed message leaves the session in place, so the next call reuses the same keys
            // unless they have aged out.
            bool requestResult = await message.Send(endPointUri);

            if (!requestResult)
            {
                return MessageResult.GenericFail;
            }

            return MessageResult.Success;
        }
    }
}
