/*
 * Serializable SMTP settings: server, port, encryption mode and the account's credentials. The
 * username and password are stored only as encrypted bytes, each paired with its own extra-entropy
 * array (AdditionalData1 for the username, AdditionalData2 for the password). The plain values are
 * kept in SecureString caches that are never serialized. SetSMTPUsernameAndPassword fills both the
 * encrypted fields and the caches. After deserialization, the caches are decrypted only in a
 * non-interactive process.
 */
using zentenix.log;
using zentenix.system.Security;
using System;
using System.Runtime.Serialization;
using System.Security;

namespace zentenix.lapsui.service.Config.Email
{
    [DataContract(Name = "SMTP")]
    class SMTPService
    {
        public enum EncryptionMethod
        {
            /// <summary>
            /// Auto is the first member, so a new or unset value reads as Auto; with
            /// EmitDefaultValue off it is also never written out.
            /// </summary>
            Auto,
            None,
            SSLOrTLS,
            TLSOnly
        }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string SMTPServer { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public int SMTPPort { get; set; } = 465;

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public SMTPService.EncryptionMethod ConnectionEncryption { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] EncryptedSMTPUsername { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] EncryptedSMTPPassword { get; set; }

        /// <summary>
        /// Entropy used when encrypting EncryptedSMTPUsername; decryption needs both together.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] AdditionalData1 { get; set; }

        /// <summary>
        /// Entropy used when encrypting EncryptedSMTPPassword, kept apart from the username's.
        /// </summary>
        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public byte[] AdditionalData2 { get; set; }

        /// <summary>
        /// Filled by SetSMTPUsernameAndPassword or by decryption after deserialization; neither
        /// cache is a DataMember, so the plain values never reach the serialized form.
        /// </summary>
        private SecureString _smtpUsernameCache;
        private SecureString _smtpPasswordCache;

        public SecureString SMTPUsername
        {
            // Returns only the cache and does not decrypt on demand, so the value is null until
            // credentials are set or decrypted in OnDeserialized.
            get { return this._smtpUsernameCache; }
        }

        public SecureString SMTPPassword
        {
            get { return this._smtpPasswordCache; }
        }

        /// <summary>
        /// Clear the data protected SMTP Username and Password
        /// stored in this object.
        /// </summary>
        public void ClearSMTPUsernameAndPassword()
        {
            // Both caches and both ciphertexts are cleared; the two entropy arrays are left as
            // they are.
            this._smtpUsernameCache = null;
            this._smtpPasswordCache = null;
            this.EncryptedSMTPUsername = null;
            this.EncryptedSMTPPassword = null;
        }

        public void SetSMTPUsernameAndPassword(string username, string password)
        {
            byte[] encryptedData = null;
            byte[] encryptedDataAdditionalEntropy = null;
            SecureString secureUsername = null;

            // The username must encrypt successfully first; if it fails, nothing is changed and
            // the password is not attempted.
            if (Encryption.SecureString(username, ref encryptedData, ref encryptedDataAdditionalEntropy, ref secureUsername))
            {
                this._smtpUsernameCache = secureUsername;
                this.EncryptedSMTPUsername = encryptedData;
                this.AdditionalData1 = encryptedDataAdditionalEntropy;
            }
            else
            {
                Log.Write("Failed to encrypt SMTP username.", LogCat.ERROR);
                return;
            }

            // A blank password leaves any stored password and its entropy untouched, so only the
            // username is replaced.
            if(!string.IsNullOrWhiteSpace(password))
            {
                encryptedData = null;
                encryptedDataAdditionalEntropy = null;
                SecureString smtpPassword = null;
                if (Encryption.SecureString(password, ref encryptedData, ref encryptedDataAdditionalEntropy, ref smtpPassword))
                {
                  
                    this._smtpPasswordCache = smtpPassword;
                    this.EncryptedSMTPPassword = encryptedData;
                    this.AdditionalData2 = encryptedDataAdditionalEntropy;
                }
                else
                {
                    Log.Write("Failed to encrypt SMTP password.", LogCat.ERROR);

                    // remove the username too
                    this.EncryptedSMTPUsername = null;
                    // If the password fails, the username stored just above is removed again,
                    // leaving no username without its matching password update.
                    this.AdditionalData1 = null;
                    this._smtpUsernameCache = null;
                    return;
                }


            }
        }

        private void decryptSMTPUsername()
        {
            // An existing cache wins, so decryption happens at most once per object and never
            // overwrites values set through SetSMTPUsernameAndPassword.
            if (_smtpUsernameCache != null)
            {
                return;
            }

            if(this.EncryptedSMTPUsername == null)
            {
                return;
            }

            // The username's ciphertext must be decrypted with its own entropy array,
            // AdditionalData1.
            this._smtpUsernameCache = Encryption.UnSecureString(EncryptedSMTPUsername, AdditionalData1);
        }

        private void decryptSMTPPassword()
        {
            if (_smtpPasswordCache != null)
            {
                return;
            }

            if (this.EncryptedSMTPPassword == null)
            {
                return;
            }

            // Uses the password's entropy array, AdditionalData2.
            this._smtpPasswordCache = Encryption.UnSecureString(EncryptedSMTPPassword, AdditionalData2);
        }

        [OnDeserialized()]
        void OnDeserialized(StreamingContext context)
        {
            // Decryption runs only when the process is not interactive, for example when running
            // as a Windows service; in an interactive process the caches stay null and only the
            // encrypted bytes are present.
            if (!Environment.UserInteractive)
            {
                bool decryptSuccess = true;

                // Each decryption has its own try block, so a failed username does not stop the
                // password from being tried, and the reverse.
                try
                {
                    this.decryptSMTPUsername();
                }
                catch (Exception e)
                {
                    Log.WriteException("Failed to decrypt SMTP username.", e);
                    decryptSuccess = false;
                }

                try
                {
                    this.decryptSMTPPassword();
                }
                catch (Exception e)
                {
                    Log.WriteException("Failed to decrypt SMTP password.", e);
                    decryptSuccess = false;
                }

                // When decryption raised no error but there is no stored username, the password
                // ciphertext and both entropy arrays are cleared; the caches keep whatever was
                // decrypted above.
                if (decryptSuccess && this.EncryptedSMTPUsername == null)
                {
                    this.EncryptedSMTPPassword = null;
                    this.AdditionalData1 = null;
                    this.AdditionalData2 = null;
                }
            }

        }
    }
}
