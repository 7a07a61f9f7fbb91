/*
 * Encrypts and decrypts byte arrays with AES, packing the ciphertext, IV, salt, a fixed string and
 * an optional HMAC-SHA256 into an IndexedBinaryObject. Both directions size the algorithm from the
 * provider's largest legal key and block sizes. Both also pass the caller's key through
 * Encryption.DeriveKey with a salt, so Decrypt depends on the salt stored at index 2. Failures in
 * key derivation, HMAC checking or decryption are reported through the LogMessage event and
 * answered with null instead of an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using zentenix.system.Data;

namespace zentenix.system.Security
{
    public static class AESLib
    {
        public delegate void LogMessageHandler(string message);

        public static event LogMessageHandler LogMessage;

        /// <summary>
        /// With no subscribers nothing happens, and the message goes through String.Format only
        /// when arguments are given, so literal braces in a message without arguments survive.
        /// </summary>
        private static void Log(string message, params object[] p)
        {
            if (LogMessage != null)
            {
                if (p == null || p.Length == 0)
                {
                    LogMessage(message);
                }
                else
                {
                    LogMessage(String.Format(message, p));
                }
            }
        }

        /// <summary>
        /// Fills the buffer from the platform cryptographic generator, and the default of 256 is a
        /// byte count, not bits.
        /// </summary>
        public static byte[] RandomBytes(int size=256)
        {
            using (RandomNumberGenerator gen = RandomNumberGenerator.Create())
            {
                byte[] data = new byte[size];
                gen.GetBytes(data);
                return data;
            }
        }

        public static string RandomString(int byteSize=256)
        {
            // The default 256 bytes become 344 Base64 characters: 86 groups of four for 256 bytes
            // taken three at a time, with padding in the last group.
            return Convert.ToBase64String(RandomBytes(byteSize));
        }

        private static KeySizes[] ValidKeySizes()
        {
            using (AesCryptoServiceProvider alg = new AesCryptoServiceProvider())
            {
                return alg.LegalKeySizes;
            }
        }

        /// <summary>
        /// Takes the highest MaxSize across all reported ranges, and the AES provider reports 128
        /// to 256 in steps of 64, so this yields 256 bits.
        /// </summary>
        private static int LargestKeySize()
        {
            int ret = 0;

            foreach (KeySizes ks in ValidKeySizes())
            {
                if (ks.MaxSize > ret)
                {
                    ret = ks.MaxSize;
                }
            }

            return ret;
        }

        private static KeySizes[] ValidBlockSizes()
        {
            using (AesCryptoServiceProvider alg = new AesCryptoServiceProvider())
            {
                return alg.LegalBlockSizes;
            }
        }

        /// <summary>
        /// Same scan for block sizes, and AES allows only 128 bits, so this yields 128.
        /// </summary>
        private static int LargestBlockSize()
        {
            int ret = 0;

            foreach (KeySizes ks in ValidBlockSizes())
            {
                if (ks.MaxSize > ret)
                {
                    ret = ks.MaxSize;
                }
            }

            return ret;
        }

        public static byte[] Encrypt(byte[] data, byte[] key, bool includeHmac = true)
        {
            using (AesCryptoServiceProvider alg = new AesCryptoServiceProvider())
            {
                alg.KeySize = LargestKeySize();
                alg.BlockSize = LargestBlockSize();
                byte[] salt = null;
                // The salt goes in as null, and the code expects DeriveKey to replace key and fill
                // salt, treating either one coming back empty as failure.
                Encryption.DeriveKey(ref key, ref salt);
                if (key == null || key.Length == 0 || salt == null || salt.Length == 0)
                {
                    Log("Error deriving key.");
                    return null;
                }
                alg.Key = key;
                // A fresh IV is made on each call and stored at index 1 so Decrypt can reuse it.
                alg.GenerateIV();
                alg.Padding = PaddingMode.PKCS7;
                alg.Mode = CipherMode.CBC;

                using (var encryptor = alg.CreateEncryptor(alg.Key, alg.IV))
                using (var ms = new MemoryStream())
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                {
                    cs.Write(data, 0, data.Length);
                    // Writes the final PKCS7-padded block before the memory stream is read, and
                    // without it the last block would be missing from the result.
                    cs.FlushFinalBlock();
                    byte[] result = ms.ToArray();

                    IndexedBinaryObject ibo = new IndexedBinaryObject();
                    ibo.AddDataAtIndex(0, result);
                    ibo.AddDataAtIndex(1, alg.IV);
                    ibo.AddDataAtIndex(2, salt);
                    // Index 3 holds a fixed string, which Decrypt reads and discards.
                    ibo.AddDataAtIndex(3, @"APP");
                    if (includeHmac)
                    {
                        // The HMAC covers the IV and the ciphertext and uses the derived key, so
                        // it is checked before any decryption.
                        byte[] hmac = HashData(alg.IV.Concat(result).ToArray(), key);
                        ibo.AddDataAtIndex(4, hmac);
                    }

                    // Packed layout: 0 ciphertext, 1 IV, 2 salt, 3 fixed string, and 4 the HMAC
                    // when requested.
                    return ibo.Pack();
                }
            }
        }

        public static byte[] Decrypt(byte[] data, byte[] key, bool verifyHmac=true)
        {
            using (AesCryptoServiceProvider alg = new AesCryptoServiceProvider())
            {
                // Sized exactly as in Encrypt, so the stored 16-byte IV fits the block size.
                alg.KeySize = LargestKeySize();
                alg.BlockSize = LargestBlockSize();
                IndexedBinaryObject ibo = new IndexedBinaryObject();
                ibo.UnPack(data);
                byte[] secureText = ibo.GetDataAtIndex(0);
                byte[] iv = ibo.GetDataAtIndex(1);
                byte[] salt = ibo.GetDataAtIndex(2);
                ibo.GetStringAtIndex(3);
                // The salt read from index 2 is passed in place of a new one, and an empty key or
                // salt afterwards ends in null.
                Encryption.DeriveKey(ref key, ref salt);                

                if (key == null || key.Length == 0 || salt == null || salt.Length == 0)
                {
                    Log("Error deriving key.");
                    return null;
                }

                // Verification runs before decryption, so an altered IV or ciphertext never
                // reaches the decryptor.
                if (verifyHmac)
                {
                    try
                    {
                        // Data packed with includeHmac false has no index 4, and if reading it
                        // throws IndexOutOfRangeException, that is treated as a missing signature
                        // and returns null.
                        byte[] hmac = ibo.GetDataAtIndex(4);
                        if (!VerifyHash(iv.Concat(secureText).ToArray(), hmac, key))
                        {
                            Log("Signature could not be verified.");
                            return null;
                        }
                    }
                    catch (IndexOutOfRangeException) 
                    { 
                        Log("No HMAC signature found.");
                        return null;
                    }
                }

                // Mode is left at the provider default, which is CBC, the same mode Encrypt sets.
                alg.Key = key;
                alg.IV = iv;
                alg.Padding = PaddingMode.PKCS7;

                try
                {
                    using (var decryptor = alg.CreateDecryptor(alg.Key, alg.IV))
                    using (var ms = new MemoryStream())
                    {
                        // Disposing the CryptoStream writes the final block and strips the
                        // padding, so a wrong key or corrupt data shows up then as a
                        // CryptographicException, which is caught below.
                        using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                        {
                            cs.Write(secureText, 0, secureText.Length);
                            cs.Flush();
                        }

                        // MemoryStream.ToArray still works after the crypto stream has closed the
                        // memory stream, so the plaintext is read here.
                        return ms.ToArray();
                    }
                }
                catch (CryptographicException ex)
                {
                    Log("Failed: {0}", ex.Message);
                    return null;
                }
            }
        }

        private static byte[] HashData(byte[] data, byte[] key)
        {
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                return h.ComputeHash(data);
            }
        }

        /// <summary>
        /// A null hash, a length mismatch and any differing byte all give false, and the loop
        /// visits every byte even after a mismatch, so its length depends only on the hash length.
        /// </summary>
        private static bool VerifyHash(byte[] data, byte[] hash, byte[] key)
        {
            using (HMACSHA256 h = new HMACSHA256(key))
            {
                byte[] computedHash = h.ComputeHash(data);

                if (hash == null)
                {
                    Log("Hash is null.");
                    return false;
                }

                if (computedHash == null)
                {
                    Log("Computed Hash is null.");
                    return false;
                }

                if (hash.Length != computedHash.Length)
                {
                    Log("Hash length mismatch {0} != {1}.", hash.Length, computedHash.Length);
                    return false;
                }

                bool match = true;

                for (int loop = 0; loop < hash.Length; loop++)
                {
                    if (hash[loop] != computedHash[loop])
                    {
                        match = false;
                    }
                }

                return match;
            }
        }
    }
}
