using System;
using System.Linq;
using System.Security.Cryptography;

using zentenix.log;
using zentenix.system.Data;

namespace zentenix.system.Security
{
    /// <summary>
    /// Represents a structure which can wrap encrypted data to include information about how
    /// it was encrypted.  This uses a special 4-byte header and some extra information to be
    /// included in the packed wrapper data.
    /// </summary>
    public class EncryptedDataWrapper
    {
        /// <summary>
        /// These numbers are written into packed output, so existing values must never be
        /// renumbered; 2 is not used.
        /// </summary>
        public enum EncryptionScheme
        {
            /// <summary>
            /// No Encryption - The data is stored as it is.
            /// </summary>
            None = 0,

            /// <summary>
            /// Password Encryption - This provides encryption with a password.  The 
            /// password must be known to whomever is decrypting the data.
            /// </summary>
            Password = 1,

            /// <summary>
            /// Windows Data Protection API (DPAPI) - This provides encryption using the current user's context.  This means
            /// only the current user can decrypt the data.
            /// </summary>
            DPAPI_CurrentUser = 3,

            /// <summary>
            /// Windows Data Protection API (DPAPI) - This provides encryption using the current machine's context.  This means
            /// any user with access to the system can decrypt the data.
            /// </summary>
            DPAPI_LocalMachine = 4
        }

        /// <summary>
        /// Decrypt compares these four bytes to tell wrapped data from raw data.
        /// </summary>
        private static readonly byte[] EDW_HEADER = new byte[] { 0x45, 0x44, 0x57, 0x00 };  // "EDW."
        public byte[] Header { get; private set; }
        public EncryptionScheme Scheme { get; private set; } = EncryptionScheme.DPAPI_CurrentUser;
        public byte[] EncryptedData { get; private set; }

        public byte[] Encrypt(byte[] data, EncryptionScheme scheme, string optionalData=null)
        {
            if (data == null || data.Length == 0)
            {
                throw new ArgumentNullException("data");
            }

            // Resets state so a reused instance carries nothing from an earlier call.
            Initialize();

            // First, get the encrypted data based on the scheme

            try
            {
                // A scheme value outside these cases leaves EncryptedData null, and packing below
                // then throws.
                switch (scheme)
                {
                    case EncryptionScheme.None:             // None - Just store the data as it is
                        EncryptedData = data;
                        Scheme = EncryptionScheme.None;
                        break;

                    case EncryptionScheme.Password:         // Password - encrypt with supplied password
                        if (String.IsNullOrWhiteSpace(optionalData))
                        {
                            throw new ArgumentNullException("password");
                        }

                        EncryptWithPassword(data, optionalData);
                        break;

                    case EncryptionScheme.DPAPI_CurrentUser:  // Windows DPAPI / Current User - encrypt using Windows Data Protection API with current user context
                        EncryptWithDPAPI(data);
                        break;

                    case EncryptionScheme.DPAPI_LocalMachine:  // Windows DPAPI / Local Machine - encrypt using Windows Data Protection API with local machine context
                        EncryptWithDPAPI(data, false);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in EncryptedDataWrapper.Encrypt", ex);
                throw;
            }

            // Now pack the data into a byte array as the result

            try
            {
                // Output is the 4-byte header, then the scheme as a 4-byte int in machine byte
                // order, then the data; a 100-byte payload becomes 108 bytes.
                byte[] schemeBytes = BitConverter.GetBytes((int)Scheme);

                byte[] ret = new byte[Header.Length + schemeBytes.Length + EncryptedData.Length];
                Buffer.BlockCopy(Header, 0, ret, 0, Header.Length);
                Buffer.BlockCopy(schemeBytes, 0, ret, Header.Length, schemeBytes.Length);
                Buffer.BlockCopy(EncryptedData, 0, ret, Header.Length + schemeBytes.Length, EncryptedData.Length);

                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in EncryptedDataWrapper.Encrypt while building result", ex);
                throw;
            }
        }

        public byte[] Decrypt(byte[] data, string optionalData=null)
        {
            if (data == null || data.Length == 0)
            {
                return null;
            }

            // Decide how the data is encrypted based on header data

            try
            {
                // Data too short or lacking the header is treated as unwrapped and decrypted as
                // current-user DPAPI.
                if (data.Length < EDW_HEADER.Length ||                                        // Data too small to contain a header!
                    !data.Take(EDW_HEADER.Length).SequenceEqual(EDW_HEADER))                // Header does not match, so it isn't wrapped
                {
                    EncryptedData = data;
                    Scheme = EncryptionScheme.DPAPI_CurrentUser;                            // Scheme wasn't specified, default to this
                }
                else
                {                                                                           // Header seems to match, so it's wrapped - Extract info from the header
                    // Four bytes matches the size of the int written by BitConverter in Encrypt.
                    int schemeSize = 4;

                    byte[] schemeBytes = new byte[schemeSize];                              // Grab the scheme...
                    Buffer.BlockCopy(data, EDW_HEADER.Length, schemeBytes, 0, schemeSize);
                    Scheme = (EncryptionScheme)(BitConverter.ToInt32(schemeBytes, 0));

                    // Exactly 8 bytes gives an empty payload; 5 to 7 bytes make the copy above
                    // throw, which is logged and rethrown.
                    byte[] encData = new byte[data.Length - EDW_HEADER.Length - schemeSize];   // Now get the actual encrypted data...
                    Buffer.BlockCopy(data, EDW_HEADER.Length + schemeSize, encData, 0, encData.Length);
                    EncryptedData = encData;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in EncryptedDataWrapper.Decrypt while extracting header and scheme information.", ex);
                throw;
            }

            // Now try to decrypt the data using the appropriate scheme

            try
            {
                switch (Scheme)
                {
                    case EncryptionScheme.None:            // None - data is not encrypted, just return it
                        return EncryptedData;

                    case EncryptionScheme.Password:        // Decrypt using password
                        if (string.IsNullOrWhiteSpace(optionalData))
                        {
                            throw new ArgumentNullException("password");
                        }

                        return DecryptWithPassword(EncryptedData, optionalData);

                    case EncryptionScheme.DPAPI_CurrentUser: // Decrypt using DPAPI and the current user / current user context
                        return DecryptWithDPAPI(EncryptedData);

                    case EncryptionScheme.DPAPI_LocalMachine: // Decrypt using DPAPI and the local machine / local machine context
                        return DecryptWithDPAPI(EncryptedData, false);

                    // An unrecognised scheme number returns null rather than throwing.
                    default:
                        return null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in EncryptedDataWrapper.Decrypt while decrypting data.", ex);
                throw;
            }
        }

        private void Initialize()
        {
            Header = EDW_HEADER;  // Set the header
            EncryptedData = null;
            Scheme = EncryptionScheme.DPAPI_CurrentUser;
        }

        private void EncryptWithPassword(byte[] data, string password)
        {
            // The key is derived here, and AESLib.Encrypt derives again from it with its own salt.
            // Both salts are stored, so decryption must repeat both steps in the same order.
            byte[] key = Encryption.StringToBytes(password);                // Convert password to a byte array

            byte[] salt = null;                                             // Convert to a AES encryption key
            Encryption.DeriveKey(ref key, ref salt);                        // NOTE: This generates an encryption key in the key variable, and random salt!

            byte[] encData = AESLib.Encrypt(data, key);                     // Encrypt the data...        

            IndexedBinaryObject ibo = new IndexedBinaryObject();            // Pack salt and data in one message
            ibo.AddDataAtIndex(0, salt, false);
            ibo.AddDataAtIndex(1, encData, false);
            EncryptedData = ibo.Pack();
            Scheme = EncryptionScheme.Password;
        }

        private byte[] DecryptWithPassword(byte[] data, string password)
        {
            byte[] key = Encryption.StringToBytes(password);                // Convert password to a byte array

            IndexedBinaryObject ibo = new IndexedBinaryObject();            // Unpack salt and data
            ibo.UnPack(data);
            byte[] salt = ibo.GetDataAtIndex(0);
            byte[] encData = ibo.GetDataAtIndex(1);

            Encryption.DeriveKey(ref key, ref salt);                        // Derive encryption key from salt and password

            // AESLib.Decrypt returns null on failure, so a wrong password gives null rather than
            // an exception.
            return AESLib.Decrypt(encData, key);                            // Finally, decrypt the data
        }

        /// <summary>
        /// The entropy is packed next to the ciphertext because unprotecting needs the same
        /// entropy.
        /// </summary>
        private void EncryptWithDPAPI(byte[] data, bool currentUser=true)
        {
            byte[] entropy;

            byte[] encData;
            if (currentUser)
            {
                encData = Encryption.Protect(data, out entropy);            // Encrypt with Windows Data Protection API (current user context)
            }
            else
            {
                encData = Encryption.ProtectLocalMachine(data, out entropy);// Encrypt with Windows Data Protection API (local machine context)
            }

            IndexedBinaryObject ibo = new IndexedBinaryObject();            // Pack entropy and data in one message
            ibo.AddDataAtIndex(0, entropy, false);
            ibo.AddDataAtIndex(1, encData, false);
            EncryptedData = ibo.Pack();

            if (currentUser)
            {
                Scheme = EncryptionScheme.DPAPI_CurrentUser;
            }
            else
            {
                Scheme = EncryptionScheme.DPAPI_LocalMachine;
            }
        }

        /// <summary>
        /// currentUser must match the context used to protect the data, or unprotecting fails.
        /// </summary>
        private byte[] DecryptWithDPAPI(byte[] data, bool currentUser=true)
        {
            IndexedBinaryObject ibo = new IndexedBinaryObject();            // Unpack entropy and data
            ibo.UnPack(data);
            byte[] entropy = ibo.GetDataAtIndex(0);
            byte[] encData = ibo.GetDataAtIndex(1);

            if (currentUser)
            {
                return Encryption.UnProtect(encData, entropy);              // Unprotect the data with Windows Data Protection API (current user context)
            }
            else
            {
                return Encryption.UnProtectLocalMachine(encData, entropy);  // Unprotect the data with Windows Data Protection API (local machine context)
            }
        }
    }
}
