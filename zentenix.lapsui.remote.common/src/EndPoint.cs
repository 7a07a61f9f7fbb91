/*
 * Holds this endpoint's key pair for the process. The private key is stored only in protected form
 * with its own entropy and is unprotected again on every read.
 */
using System;
using zentenix.system.Security;

namespace zentenix.lapsui.remote.common
{
    public static class EndPoint
    {
        private static byte[] processPrivateKeyEntropy;
        private static byte[] protectedPrivateKey;

        public static string PublicKey { get; set; }

        public static string PrivateKey
        {
            get
            {
                // Reading before a value has been set throws. HandshakeRequest reads the key both
                // to sign and to decrypt.
                if(processPrivateKeyEntropy == null || protectedPrivateKey == null)
                {
                    throw new NullReferenceException("Endpoint Private Key information not initialised.");
                }

                return Encryption.BytesToString(Encryption.UnProtect(protectedPrivateKey, processPrivateKeyEntropy, true));
            }
            set
            {
                // Each set creates fresh 16-byte entropy and replaces the earlier protected value.
                protectedPrivateKey = Encryption.Protect(Encryption.StringToBytes(value), out processPrivateKeyEntropy, 16, true);
            }
        }
    }
}
