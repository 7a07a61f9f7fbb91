/*
 * Provides static helpers for Windows data protection, in-process memory protection, PKCS7
 * padding, hashing and key derivation. Persistent protection runs through the private Protect and
 * the scoped UnProtect. Both XOR a random 16-byte entropy with the fixed APPID before calling
 * ProtectedData, so the raw entropy must be stored with the ciphertext and passed back unchanged.
 * The string-level Protect and SecureString pack ciphertext and entropy into an
 * IndexedBinaryObject and Base64 the packed bytes, but they use opposite index orders.
 * SecureString and UnSecureString share THREADLOCK. The PBKDF2 helpers default to 10000
 * iterations, and each verify method must be given the same salt, size and iteration count that
 * produced the hash.
 */
using zentenix.log;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace zentenix.system.Security
{
    public class Encryption
    {
        /// <summary>
        /// Native byte comparison from the C runtime that returns 0 when the first count bytes of
        /// both arrays match; VerifyHash checks that the lengths are equal before calling it, so it
        /// never reads past either array.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int memcmp(byte[]? b1, byte[]? b2, long count);

        /// <summary>
        /// Fills a new array of size bytes from the cryptographic random generator; size 0 yields
        /// an empty array, and Protect uses this for its per-call entropy.
        /// </summary>
        public static byte[] GenerateSalt(int size = 64)
        {
            using var rng = RandomNumberGenerator.Create();
            var salt = new byte[size];
            rng.GetBytes(salt);
            return salt;
        }

        /// <summary>
        /// Secrets go through UTF-8 on the way into protection and come back through UTF-8 in
        /// BytesToString, so the two must stay paired.
        /// </summary>
        public static byte[]? StringToBytes(string sd) => Encoding.UTF8.GetBytes(sd);
        public static string? BytesToString(byte[] bd) => Encoding.UTF8.GetString(bd);

        public static string? BytesToBase64String(byte[] byteArray)
        {
            return Convert.ToBase64String(byteArray, 0, byteArray.Length);
        }

        public static byte[]? Base64StringToBytes(string base64String)
        {
            return Convert.FromBase64String(base64String);
        }

        /// <summary>
        /// Takes Base64 text stored as UTF-8 bytes, turns it back into a string, then
        /// Base64-decodes it.
        /// </summary>
        public static byte[]? Base64StringToBytes(byte[] encodedBase64String)
        {
            return Base64StringToBytes(BytesToString(encodedBase64String));
        }

        /// <summary>
        /// Combines two arrays byte by byte, e.g. 0x0F ^ 0x01 = 0x0E. Both must be non-empty and of
        /// equal length: a null or empty input throws ArgumentNullException, and a length mismatch
        /// throws DataMisalignedException.
        /// </summary>
        private static byte[] XOR(byte[] data1, byte[] data2)
        {
            if (data1 == null || data2 == null || data1.Length == 0 || data2.Length == 0)
            {
                throw new ArgumentNullException();
            }
            if (data1.Length != data2.Length)
            {
                throw new DataMisalignedException("Data length mismatch.");
            }

            var encrypted = new byte[data1.Length];
            for (int i = 0; i < data1.Length; i++)
            {
                encrypted[i] = (byte)(data1[i] ^ data2[i]);
            }

            return encrypted;
        }

        /// <summary>
        /// The entropy handed back is the raw random value, while ProtectedData receives entropy
        /// XOR APPID, so UnProtect must apply the same XOR. Because APPID is 16 bytes, any
        /// entropyByteLength other than 16 makes XOR throw before anything is protected.
        /// throwOnException only governs CryptographicException; XOR errors always propagate.
        /// </summary>
        private static byte[]? Protect(byte[]? data, DataProtectionScope scope, out byte[]? entropy, int entropyByteLength = 16, bool throwOnException=true)
        {
            entropy = GenerateSalt(entropyByteLength);
            var entropyNew = XOR(entropy, APPID);
            try
            { 
                return ProtectedData.Protect(data, entropyNew, scope);
            }
            catch (CryptographicException)
            {
                if (throwOnException)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// CurrentUser scope: only the same Windows user account can unprotect the result.
        /// </summary>
        public static byte[]? Protect(byte[]? data, out byte[]? entropy, int entropyByteLength = 16, bool throwOnException = true)
        {
            return Protect(data, DataProtectionScope.CurrentUser, out entropy, entropyByteLength, throwOnException);
        }

        /// <summary>
        /// LocalMachine scope: any account on the same machine can unprotect the result, given the
        /// same entropy.
        /// </summary>
        public static byte[]? ProtectLocalMachine(byte[]? data, out byte[]? entropy, int entropyByteLength = 16, bool throwOnException = true)
        {
            return Protect(data, DataProtectionScope.LocalMachine, out entropy, entropyByteLength, throwOnException);
        }

        /// <summary>
        /// entropy must be the raw value returned by Protect, and scope must match the one used to
        /// protect; otherwise ProtectedData fails with CryptographicException, which becomes null
        /// when throwOnException is false.
        /// </summary>
        public static byte[]? UnProtect(byte[] data, byte[]? entropy, DataProtectionScope scope, bool throwOnException=true)
        {
            var entropyNew = XOR(entropy, APPID);
            try
            { 
                return ProtectedData.Unprotect(data, entropyNew, scope);
            }
            catch (CryptographicException)
            {
                if (throwOnException)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }

        public static byte[]? UnProtect(byte[] data, byte[]? entropy, bool throwOnException = true)
        {
            return UnProtect(data, entropy, DataProtectionScope.CurrentUser, throwOnException);
        }

        public static byte[]? UnProtectLocalMachine(byte[]? data, byte[]? entropy, bool throwOnException = true)
        {
            return UnProtect(data, entropy, DataProtectionScope.LocalMachine, throwOnException);
        }

        /// <summary>
        /// Null or whitespace input returns an empty string without protecting anything. Otherwise
        /// the packed object holds the ciphertext at index 0 and the entropy at index 1, and
        /// UnProtect(string, scope) reads those same indices.
        /// </summary>
        public static string? Protect(string secret, DataProtectionScope scope)
        {
            if (string.IsNullOrWhiteSpace(secret))
                return "";

            var secretParts = Protect(StringToBytes(secret),scope, out var entropy);
            byte[]? result = null;
            using (var o = new Data.IndexedBinaryObject())
            {
                o.AddDataAtIndex(0, secretParts, false);
                o.AddDataAtIndex(1, entropy, false);
                result = o.Pack();
            }

            return BytesToBase64String(result);
        }

        public static string? Protect(string secret)
        {
            return Protect(secret, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Reverses Protect(string, scope). Blank input yields an empty string, and decryption
        /// errors propagate because the inner UnProtect is called with throwOnException left true.
        /// </summary>
        public static string? UnProtect(string protectedSecret, DataProtectionScope scope)
        {
            if (string.IsNullOrWhiteSpace(protectedSecret))
                return "";

            var protectedSecret64 = Base64StringToBytes(protectedSecret);
            byte[]? result = null;
            using (var o = new Data.IndexedBinaryObject())
            {
                o.UnPack(protectedSecret64);
                result = UnProtect(o.GetDataAtIndex(0, false), o.GetDataAtIndex(1, false), scope);
            }

            return BytesToString(result);
        }

        public static string? UnProtect(string protectedSecret)
        {
            return UnProtect(protectedSecret, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// ProtectedMemory only accepts lengths that are multiples of 16, so the data is first
        /// padded to 16, e.g. 5 bytes become 16. The padded copy is encrypted in place and
        /// returned; the caller's array stays untouched. Only this process can unprotect it.
        /// </summary>
        public static byte[]? ProtectInMemory(byte[] data, bool throwOnException = true)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                data = PKCS7Pad(data, 16);
                ProtectedMemory.Protect(data, MemoryProtectionScope.SameProcess);
                return data;
            }
            catch (CryptographicException)
            {
                if (throwOnException)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Decrypts the passed array in place, so the caller's buffer holds padded plaintext
        /// afterwards, then strips the padding into a new array.
        /// </summary>
        public static byte[]? UnProtectInMemory(byte[] data, bool throwOnException = true)
        {
            if (data == null || data.Length == 0)
                return null;
            try
            {
                ProtectedMemory.Unprotect(data, MemoryProtectionScope.SameProcess);
                data = PKCS7Unpad(data);
                return data;
            }
            catch (CryptographicException)
            {
                if (throwOnException)
                {
                    throw;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Always adds 1 to blockSize bytes, each equal to the pad count. Example with blockSize
        /// 16: 20 bytes gives remainder 4, so 12 bytes of value 12 are added, for 32 in total. 32
        /// bytes gives remainder 0, so a full block of 16 bytes of value 16 is added, for 48. Since
        /// blockSize is a byte, only 0 returns null.
        /// </summary>
        public static byte[]? PKCS7Pad(byte[]? data, byte blockSize)
        {
            if (data == null || blockSize <= 0)
                return null;

            var remainder = (byte)(data.Length % blockSize);
            byte padding = blockSize;
            if (remainder > 0)
                padding = (byte)(blockSize - remainder);

            var result = new byte[data.Length + padding];
            Buffer.BlockCopy(data, 0, result, 0, data.Length);
            for (int i = 0; i < padding; i++)
            {
                result[data.Length + i] = padding;
            }

            return result;
        }

        public static byte[]? PKCS7Unpad(byte[]? data)
        {
            if (data == null || data.Length == 0)
                return null;

            // The last byte gives the pad length. For example, 32 bytes ending in 12 yield the
            // first 20 bytes.
            byte padding = data[data.Length - 1];
            var result = new byte[data.Length - padding];
            Buffer.BlockCopy(data, 0, result, 0, data.Length - padding);
            return result;
        }

        /// <summary>
        /// Fixed 16-byte value mixed into every entropy before DPAPI; changing it makes all
        /// previously protected data unreadable.
        /// </summary>
        private static readonly byte[] APPID = [0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10];
        /// <summary>
        /// Serializes SecureString and UnSecureString. Each waits up to 500 ms and gives up rather
        /// than block.
        /// </summary>
        private static readonly object THREADLOCK = new object();

        /// <summary>
        /// All outputs are cleared first, so they are null when the lock is not obtained within 500
        /// ms and false is returned. On success the UTF-8 bytes are protected under CurrentUser and
        /// a read-only SecureString copy of the input is built. The finally block releases the lock
        /// only if it was taken.
        /// </summary>
        public static bool SecureString(string data, ref byte[]? encryptedData, ref byte[]? entropy, ref System.Security.SecureString? originalData)
        {
            encryptedData = null;
            entropy = null;
            originalData = null;
            bool locked = false;
            try
            {
                System.Threading.Monitor.TryEnter(THREADLOCK, 500, ref locked);
                if (locked)
                {
                    var secret = StringToBytes(data);
                    encryptedData = Protect(secret, out entropy);

                    originalData = new System.Security.SecureString();
                    foreach (var ch in data)
                        originalData.AppendChar(ch);
                    originalData.MakeReadOnly();
                    
                    return true;
                }
                else
                    return false;
            }
            finally
            {
                if (locked)
                    System.Threading.Monitor.Exit(THREADLOCK);
            }
        }

        /// <summary>
        /// Returns null when the lock times out or either input is null. Otherwise it decrypts
        /// under CurrentUser, copies the characters into a read-only SecureString and releases the
        /// lock in the finally block.
        /// </summary>
        public static System.Security.SecureString? UnSecureString(byte[] encryptedData, byte[] entropy)
        {
            bool locked = false;
            try
            {
                System.Threading.Monitor.TryEnter(THREADLOCK, 500, ref locked);
                if (locked)
                {
                    if (encryptedData == null || entropy == null)
                        return null;

                    var dataBytes = UnProtect(encryptedData, entropy);
                    if (dataBytes == null)
                        throw new InvalidOperationException("Failed to decrypt protected data.");

                    var data = BytesToString(dataBytes);
                    var protectedData = new System.Security.SecureString();
                    foreach (var ch in data)
                        protectedData.AppendChar(ch);
                    protectedData.MakeReadOnly();
                    return protectedData;
                }
                else
                    return null;
            }
            finally
            {
                if (locked)
                    System.Threading.Monitor.Exit(THREADLOCK);
            }
        }

        /// <summary>
        /// Returns false for blank input or a lock timeout. The packed layout puts entropy at index
        /// 0 and ciphertext at index 1, the reverse of Protect(string, scope), so only
        /// UnSecureString(string, out) can read this output.
        /// </summary>
        public static bool SecureString(string data, out string? protectedData)
        {
            protectedData = null;
            if (string.IsNullOrWhiteSpace(data))
                return false;
            byte[]? encryptedData = null, entropy = null;
            System.Security.SecureString? copy = null;
            if (SecureString(data, ref encryptedData, ref entropy, ref copy))
            {
                if (encryptedData == null || entropy == null)
                    throw new NullReferenceException("Failed to encrypt string.");

                using (var o = new Data.IndexedBinaryObject())
                {
                    o.AddDataAtIndex(0, entropy, false);
                    o.AddDataAtIndex(1, encryptedData, false);
                    var result = o.Pack();
                    protectedData = BytesToBase64String(result);
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the layout written by SecureString(string, out), with entropy at 0 and ciphertext
        /// at 1. Missing parts raise NullReferenceException, which is rethrown. Base64 and
        /// decryption errors also propagate, since nothing else is caught.
        /// </summary>
        public static bool UnSecureString(string data, out string? unprotectedData)
        {
            unprotectedData = null;

            if (string.IsNullOrWhiteSpace(data))
                return false;
            try
            {
                using (var o = new Data.IndexedBinaryObject())
                {
                    var secret64 = Base64StringToBytes(data);
                    o.UnPack(secret64);
                    var entropy = o.GetDataAtIndex(0, false);
                    var encryptedData = o.GetDataAtIndex(1, false);
                    if (entropy == null || encryptedData == null)
                        throw new NullReferenceException("Invalid encrypted data.");
                    var protectedData = UnSecureString(encryptedData, entropy);
                    unprotectedData = ReadSecureString(protectedData);
                    return true;
                }
            }
            catch (NullReferenceException)
            {
                throw;
            }
        }

        /// <summary>
        /// Converts a SecureString to a plain string.
        /// </summary>
        /// <param name="value">The SecureString to convert.</param>
        /// <returns>The plain string.</returns>
        public static string? ReadSecureString(System.Security.SecureString value)
        {
            // A null input returns before anything is allocated, so the finally block below only
            // runs once a buffer may exist.
            if (value == null) return null;

            IntPtr bstr = IntPtr.Zero;
            try
            {
                // Marshal the SecureString to an unmanaged Unicode string
                bstr = Marshal.SecureStringToGlobalAllocUnicode(value);
                return Marshal.PtrToStringUni(bstr);
            }
            finally
            {
                // Zero out and free the memory allocated for the unmanaged string
                Marshal.ZeroFreeGlobalAllocUnicode(bstr);
            }
        }

        /// <summary>
        /// Computes the SHA256 Hash of input data.
        /// </summary>
        public static byte[]? SHA256Hash(byte[] data)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return sha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// Null value throws ArgumentNullException. The value is hashed as UTF-8 with the key,
        /// giving a 32-byte result.
        /// </summary>
        public static byte[] ComputeHmacSha256(string value, byte[] key)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            using (var hmac = new HMACSHA256(key))
            {
                var valueBytes = Encoding.UTF8.GetBytes(value);
                return hmac.ComputeHash(valueBytes);
            }
        }

        /// <summary>
        /// Same 32-byte HMAC, as Base64 text of 44 characters.
        /// </summary>
        public static string ComputeHmacSha256Base64(string value, byte[] key)
        {
            var hash = ComputeHmacSha256(value, key);
            return BytesToBase64String(hash);
        }

        /// <summary>
        /// Replaces key with length bytes derived by PBKDF2. When salt is null, 64 random non-zero
        /// bytes are generated and returned through the ref, so the caller can store them and
        /// derive the same key again.
        /// </summary>
        public static void DeriveKey(ref byte[] key, ref byte[]? salt, int length = 32, int iterations = 10000)
        {
            if (salt == null)
            {
                salt = new byte[64];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetNonZeroBytes(salt);
                }
            }

            using (var saltBytes = new Rfc2898DeriveBytes(key, salt, iterations))
            {
                key = saltBytes.GetBytes(length);
            }
        }

        /// <summary>
        /// Creates a random non-zero salt of saltSize bytes and derives 256 bytes from data. Both
        /// are returned as Base64; 256 bytes become 344 characters.
        /// </summary>
        public static void HashString(string data, out string hash, out string salt, int saltSize = 64, int iterations=10000)
        {
            hash = null;
            salt = null;

            // Generate a salt
            byte[] saltBytes = new byte[saltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetNonZeroBytes(saltBytes);
                salt = Convert.ToBase64String(saltBytes);
            }

            // Hash the input key
            using (var pbkdf2 = new Rfc2898DeriveBytes(data, saltBytes, iterations))
            {
                hash = Convert.ToBase64String(pbkdf2.GetBytes(256));
            }
        }

        /// <summary>
        /// Recomputes the 256-byte PBKDF2 output from data and the decoded salt and compares the
        /// Base64 strings. iterations must equal the value used in HashString, or the hashes
        /// differ.
        /// </summary>
        public static bool VerifyHash(string data, string hash, string salt, int iterations=10000)
        {
            // Convert the salt from Base64 string back to a byte array
            byte[] saltBytes = Convert.FromBase64String(salt);

            using (var pbkdf2 = new Rfc2898DeriveBytes(data, saltBytes, iterations))
            {
                var computedHash = Convert.ToBase64String(pbkdf2.GetBytes(256));
                return computedHash == hash;
            }
        }

        /// <summary>
        /// Gives the same value for the same string across runs. Characters at even indices feed
        /// hash1 and those at odd indices feed hash2, using unchecked overflow. For "abc", i=0
        /// mixes 'a' into hash1 and 'b' into hash2, then i=2 mixes 'c' into hash1 and stops because
        /// it is the last character. Both seeds start at (5381 &lt;&lt; 16) + 5381 = 352654597.
        /// </summary>
        public static int GetDeterministicHashCode(string str)
        {
            unchecked
            {
                int hash1 = (5381 << 16) + 5381;
                int hash2 = hash1;

                for (int i = 0; i < str.Length; i += 2)
                {
                    hash1 = ((hash1 << 5) + hash1) ^ str[i];
                    if (i == str.Length - 1)
                        break;
                    hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
                }

                return hash1 + (hash2 * 1566083941);
            }
        }

        /// <summary>
        /// Generates master secret from the pre-master secret.
        /// </summary>
        public static byte[] GenerateMasterSecret(byte[] preMasterSecret, byte[] clientSecret, byte[] serverSecret, int masterSecretSizeBytes = 32, int hashIterations = 10000)
        {
            // The salt is the client bytes followed by the server bytes, e.g. 32 + 32 gives a
            // 64-byte salt. Swapping the two arguments produces a different master secret.
            var combinedSalt = new byte[clientSecret.Length + serverSecret.Length];
            Buffer.BlockCopy(clientSecret, 0, combinedSalt, 0, clientSecret.Length);
            Buffer.BlockCopy(serverSecret, 0, combinedSalt, clientSecret.Length, serverSecret.Length);

            using (var pbkdf2 = new Rfc2898DeriveBytes(preMasterSecret, combinedSalt, hashIterations))
            {
                return pbkdf2.GetBytes(masterSecretSizeBytes);
            }
        }

        /// <summary>
        /// PBKDF2 over raw bytes. The same data, salt, hashSize and iterations always reproduce the
        /// same output, which VerifyHash relies on.
        /// </summary>
        public static byte[] HashData(byte[] data, byte[] salt, int hashSize = 32, int iterations = 10000)
        {
            using (var pbkdf2 = new Rfc2898DeriveBytes(data, salt, iterations))
            {
                return pbkdf2.GetBytes(hashSize);
            } 
        }

        /// <summary>
        /// Returns false for an empty or null hash. Recomputes with the given parameters and
        /// compares byte by byte only when the lengths agree, so a different hashSize fails through
        /// the length check.
        /// </summary>
        public static bool VerifyHash(byte[] data, byte[] salt, byte[] hash, int hashSize = 32, int iterations = 10000)
        {
            if (hash == null || hash.Length == 0) return false;
            
            var computedHash = HashData(data, salt, hashSize, iterations);
            return computedHash.Length == hash.Length && memcmp(computedHash, hash, computedHash.Length) == 0;
        }
    }
}
