using System;
using System.IO;
using zentenix.lapsui.remote.common;
using zentenix.lapsui.remote.common.DataTransfer;
using zentenix.lapsui.remote.common.DataTransfer.ClientRegistration;
using zentenix.lapsui.remote.common.DataTransfer.Handshake;
using zentenix.system.Security;
using EndPoint = zentenix.lapsui.remote.common.EndPoint;

namespace remoteclient
{
    /// <summary>
    /// Example caller of zentenix.lapsui.remote.common's client classes: registers with the service's remote-management port
    /// under a one-time password, shakes hands and sends one message in the session, printing each answer.
    /// Usage: remoteclient.exe https://host:port/ host-public-key.pem [client-uri]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: remoteclient.exe https://host:port/ host-public-key.pem [client-uri]");
                return 2;
            }
            string hostUri = args[0].EndsWith("/") ? args[0] : args[0] + "/";
            string hostPublicKey = File.ReadAllText(args[1]).Trim();
            string clientUri = args.Length > 2 ? args[2] : "https://" + Environment.MachineName + "/";

            // This client's own key pair; the host stores its public key on registration.
            PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
            EndPoint.PrivateKey = privateKey;
            EndPoint.PublicKey = publicKey;

            try
            {
                return Exchange(hostUri, hostPublicKey, clientUri);
            }
            catch (Exception e)
            {
                Console.WriteLine("Failed: " + e.GetBaseException().Message);
                return 1;
            }
        }

        private static int Exchange(string hostUri, string hostPublicKey, string clientUri)
        {
            bool registered = new RegisterClientRequest(clientUri, hostPublicKey, Encryption.GenerateSalt(32)).Send(hostUri).GetAwaiter().GetResult();
            Console.WriteLine("Register: " + (registered ? "success" : "failed"));
            if (!registered) return 1;

            bool handshake = new HandshakeRequest(hostPublicKey, ClientConnectionInfo.UniqueID).Send(hostUri).GetAwaiter().GetResult();
            Console.WriteLine("Handshake: " + (handshake ? "success" : "failed"));
            if (!handshake) return 1;

            // One message in the session: a further registration, under a new one-time password.
            var message = new RegisterClientRequest(clientUri, hostPublicKey, Encryption.GenerateSalt(32));
            MessageChainHandler.MessageResult result = MessageChainHandler.SendMessage(hostUri, message).GetAwaiter().GetResult();
            Console.WriteLine("Message: " + result);
            return result == MessageChainHandler.MessageResult.Success ? 0 : 1;
        }
    }
}
