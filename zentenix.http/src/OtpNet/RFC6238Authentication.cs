namespace OtpNet
{
    using System;

    /// <summary>
    /// RFC6238 authentication. You should validate all tokens based on the UTC time, <see cref="DateTime"/>.<see cref="DateTime.UtcNow"/>
    /// if you're using it raw - most implementations will be able to determine your time zone, and thus
    /// actual UTC.
    /// </summary>
    public static class KeyGeneration
    {
        /// <summary>
        /// Generates a random shared key. This should be stored permanently for the actual user and should
        /// be exchanged as a base32 encoded string.
        ///
        /// The default length of a key is 20 bytes, as per the RFC. If you want to override this, specify a
        /// key length.
        /// </summary>
        /// <param name="length">The length.</param>
        /// <returns>The randomly generated key.</returns>
        public static byte[] GenerateRandomKey(int length)
        {
            // The caller picks the length; zero gives an empty key, and a negative length throws
            // when the array is allocated.
            byte[] key = new byte[length];
            using (System.Security.Cryptography.RandomNumberGenerator random = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            return key;
        }

        /// <summary>
        /// Generates a random shared key. This should be stored permanently for the actual user and should
        /// be exchanged as a base32 encoded string.
        /// </summary>
        /// <param name="mode">Sha1, Sha256 or Sha512. If changed to Sha256 or Sha512, the key length will need to be adjusted as well.</param>
        /// <returns>The randomly generated key.</returns>
        public static byte[] GenerateRandomKey(OtpHashMode mode = OtpHashMode.Sha1)
        {
            // Default length matches the digest size of the HMAC for the chosen mode.
            return GenerateRandomKey(LengthForMode(mode));
        }

        /// <summary>
        /// Since there are no per-token secrets for hardware fobs, one way to eliminate
        /// the management overhead of maintaining a secure database of token secrets is to
        /// derive the token secret from its serial number using a JSON Web Key (JWK)
        /// containing a master symmetric key
        /// </summary>
        /// <param name="masterKey">The master key.</param>
        /// <param name="publicIdentifier">The public identifier.</param>
        /// <param name="mode">The mode used to compute the hash</param>
        /// <returns>The derived key</returns>
        public static byte[] DeriveKeyFromMaster(IKeyProvider masterKey, byte[] publicIdentifier, OtpHashMode mode = OtpHashMode.Sha1)
        {
            // Only the master key is checked here; the identifier is passed on as given.
            if (masterKey == null)
            {
                throw new ArgumentNullException(nameof(masterKey));
            }

            return masterKey.ComputeHmac(mode, publicIdentifier);
        }

        /// <summary>
        /// Since there are no per-token secrets for hardware fobs, one way to eliminate
        /// the management overhead of maintaining a secure database of token secrets is to
        /// derive the token secret from its serial number using a JSON Web Key (JWK)
        /// containing a master symmetric key
        /// </summary>
        /// <param name="masterKey">The master key.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <param name="mode">The mode used to compute the hash</param>
        /// <returns>The derived key</returns>
        public static byte[] DeriveKeyFromMaster(IKeyProvider masterKey, int serialNumber, OtpHashMode mode = OtpHashMode.Sha1)
        {
            // The serial number is hashed as four big-endian bytes, so the same number always
            // derives the same key on any host.
            return DeriveKeyFromMaster(masterKey, KeyUtilities.GetBigEndianBytes(serialNumber), mode);
        }

        private static int LengthForMode(OtpHashMode mode)
        {
            switch (mode)
            {
                // 32 and 64 bytes are the SHA-256 and SHA-512 output sizes; Sha1 and any other
                // value fall to 20, the SHA-1 size.
                case OtpHashMode.Sha256:
                    return 32;
                case OtpHashMode.Sha512:
                    return 64;
                default:
                    return 20;
            }
        }

    }

    internal class KeyUtilities
    {
        internal static void Destroy(byte[] sensitiveData)
        {
            if (sensitiveData == null)
            {
                throw new ArgumentNullException(nameof(sensitiveData));
            }

            // Overwrites the buffer in place; a null buffer is rejected rather than skipped.
            new Random().NextBytes(sensitiveData);
        }

        internal static byte[] GetBigEndianBytes(long input)
        {
            // BitConverter follows host byte order, so the reverse assumes a little-endian host
            // such as x86 or x64; there a long of 1 becomes 00 00 00 00 00 00 00 01.
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return data;
        }

        internal static byte[] GetBigEndianBytes(int input)
        {
            // Same as the long overload but four bytes: 1 becomes 00 00 00 01.
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return data;
        }
    }
}
