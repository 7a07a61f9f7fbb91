/*
 * Holds the SMTP server name, port and encryption mode plus an encrypted username and password,
 * all kept in the system settings store under the "Email" group. Each property loads its value
 * from the store on first read, then serves the cached value, and each setter updates the cache
 * before persisting. Credentials are kept as two encrypted byte arrays, each with its own entropy
 * array, and are decrypted into cached SecureString values only when needed. GetSMTPCredentials
 * reads the four stored arrays once per process, while both SetSMTPCredentials overloads end by
 * writing all four back.
 */
using System;
using System.Security;
using zentenix.system.Security;

namespace zentenix.lapsui.configuration
{
    public static class EmailSMTP
    {
        #region EncryptionMethod enum
        /// <summary>
        /// The extra names are aliases of the four base values, so for example StartTLS, tls and
        /// TLSOnly all equal 3 and are stored as that same integer.
        /// </summary>
        public enum EncryptionMethod
        {
            Auto = 0,
            None = 1,
            SSLOrTLS = 2,
            TLSOnly = 3,
            AUTO = Auto, auto = Auto, UNENCRYPTED = None, Disabled = None, none = None, ENCRYPT = SSLOrTLS, Implicit = SSLOrTLS, ssl = SSLOrTLS, TLS = TLSOnly, StartTLS = TLSOnly, tls = TLSOnly
        }
        #endregion

        #region Private fields
        private static StringConfigProperty _smtpServer = new StringConfigProperty(null);
        /// <summary>
        /// Default port 465, with 1 and 65535 given as the range bounds of a TCP port.
        /// </summary>
        private static Int32ConfigProperty _smtpPort = new Int32ConfigProperty(465, 1, 65535);
        private static EnumConfigProperty<EncryptionMethod> _connectionMethod = new EnumConfigProperty<EncryptionMethod>(EncryptionMethod.Auto);

        // encrypted credentials
        private static bool _credentialsLoaded = false;
        /// <summary>
        /// Encrypted values pair with entropy by position: the username goes with _additionalData1
        /// and the password with _additionalData2, persisted as Username/Entropy1 and
        /// Password/Entropy2.
        /// </summary>
        private static byte[] _encryptedUsername = null;
        private static byte[] _encryptedPassword = null;
        private static byte[] _additionalData1 = null;
        private static byte[] _additionalData2 = null;
        /// <summary>
        /// Decrypted values kept after first use, so GetSMTPCredentials decrypts again only while
        /// either cache is null.
        /// </summary>
        private static SecureString _cachedUsername = null;
        private static SecureString _cachedPassword = null;

        #endregion

        #region Public properties
        /// <summary>
        /// SMTP Server hostname.
        /// </summary>
        public static string SMTPServer
        {
            get
            {
                // The first read falls back to the default when the store has no entry, and later
                // reads skip the store entirely.
                if (!_smtpServer.HasValue)
                {
                    _smtpServer.Value = lapsui.db.common.Settings.SystemSettings.GetString("Email", "SMTPServer", _smtpServer.DefaultValue);
                }

                return _smtpServer.Value;
            }
            set
            {
                // The cache is updated first, so it holds the new value even if the persist call
                // that follows throws.
                _smtpServer.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "SMTPServer", _smtpServer.Value);
            }
        }

        /// <summary>
        /// SMTP Server port.
        /// </summary>
        public static int SMTPPort
        {
            get
            {
                if (!_smtpPort.HasValue)
                {
                    _smtpPort.Value = lapsui.db.common.Settings.SystemSettings.GetInt32("Email", "SMTPPort", _smtpPort.DefaultValue);
                }

                return _smtpPort.Value;
            }
            set
            {
                _smtpPort.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "SMTPPort", _smtpPort.Value);
            }
        }

        /// <summary>
        /// Encryption method for SMTP e-mails.
        /// </summary>
        public static EncryptionMethod ConnectionEncryption
        {
            get
            {
                if (!_connectionMethod.HasValue)
                {
                    // The stored integer is cast straight to the enum, so a number outside 0–3
                    // comes back as an unnamed enum value.
                    _connectionMethod.Value = (EncryptionMethod)lapsui.db.common.Settings.SystemSettings.GetInt32("Email", "SMTPConnection", (int)_connectionMethod.DefaultValue);
                }

                return _connectionMethod.Value;
            }
            set
            {
                _connectionMethod.Value = value;
                lapsui.db.common.Settings.SystemSettings.SetValue("Email", "SMTPConnection", (int)_connectionMethod.Value);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Applies defaults on DB creation.
        /// </summary>
        public static void SetDefaults()
        {
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "SMTPServer", _smtpServer.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "SMTPPort", _smtpPort.DefaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "SMTPConnection", (int)_connectionMethod.DefaultValue);

            // A typed null variable makes the call bind to the byte[] overload of SetDefault,
            // which a bare null literal could not pick between string and byte[].
            byte[] defaultValue = null;
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "Username", defaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "Password", defaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "Entropy1", defaultValue);
            lapsui.db.common.Settings.SystemSettings.SetDefault("Email", "Entropy2", defaultValue);
        }

        /// <summary>
        /// Applies any updates in version updates.
        /// </summary>
        /// <param name="newVersion">Version number of new database - update from previous version.</param>
        public static void ApplyUpdates(int newVersion)
        {
            // nothing here
        }

        /// <summary>
        /// Clears the SMTP credentials (to none).
        /// </summary>
        public static void ClearSMTPCredentials()
        {
            // A null username takes the blank-credential branch, which wipes every cache and
            // entropy field and stores null for all four keys.
            SetSMTPCredentials((string)null, null);
        }

        /// <summary>
        /// Defines the encrypted SMTP credentials for login to SMTP server.
        /// </summary>
        /// <param name="username">Username.</param>
        /// <param name="password">Password.</param>
        public static void SetSMTPCredentials(string username, string password)
        {
            // check for valid credentials - if not, clear credentials
            if(string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                // If either value is blank, both are dropped: a username such as "smtpuser" with
                // an empty password stores no credentials at all.
                username = null;
                password = null;
                _cachedUsername = null;
                _cachedPassword = null;
                _encryptedUsername = null;
                _encryptedPassword = null;
                _additionalData1 = null;
                _additionalData2 = null;
            }
            else
            {
                // The three fields are passed by ref so the call can replace the encrypted bytes,
                // the matching entropy and the cached SecureString together.
                Encryption.SecureString(username, ref _encryptedUsername, ref _additionalData1, ref _cachedUsername);
                Encryption.SecureString(password, ref _encryptedPassword, ref _additionalData2, ref _cachedPassword);
            }

            // write encrypted values to system settings
            lapsui.db.common.Settings.SystemSettings.SetValue("Email", "Username", _encryptedUsername);
            // These writes run after both branches, so clearing also overwrites any previously
            // stored encrypted data with null.
            lapsui.db.common.Settings.SystemSettings.SetValue("Email", "Password", _encryptedPassword);
            lapsui.db.common.Settings.SystemSettings.SetValue("Email", "Entropy1", _additionalData1);
            lapsui.db.common.Settings.SystemSettings.SetValue("Email", "Entropy2", _additionalData2);
        }

        /// <summary>
        /// Loads encrypted SMTP credentials straight from the database for direct copying to another system.
        /// </summary>
        /// <param name="encryptedUsername">Encrypted username data to set.</param>
        /// <param name="entropy1">Entropy 1 for data probing set.</param>
        /// <param name="encryptedPassword">Encrypted password data to set.</param>
        /// <param name="entropy2">Entropy 2 for data probing set.</param>
        public static void SetSMTPCredentials(byte[] encryptedUsername, byte[] entropy1, byte[] encryptedPassword, byte[] entropy2)
        {
            // These stay null unless all four arrays are supplied, so a partial set is handed on
            // as blank and clears the credentials.
            string username = null;
            string password = null;

            // load credentials if set
            if (encryptedUsername != null && entropy1 != null && encryptedPassword != null && entropy2 != null)
            {
                // The supplied arrays are decrypted with their own entropy, then read back as
                // plain text so the string overload encrypts them again and persists the result.
                _cachedUsername = Encryption.UnSecureString(encryptedUsername, entropy1);
                _cachedPassword = Encryption.UnSecureString(encryptedPassword, entropy2);

                username = Encryption.ReadSecureString(_cachedUsername);
                password = Encryption.ReadSecureString(_cachedPassword);
            }
            
            // update in settings db
            SetSMTPCredentials(username, password);
        }

        /// <summary>
        /// Gets the decrypted username and password for SMTP authentication.
        /// </summary>
        /// <param name="username">Username for SMTP.</param>
        /// <param name="password">Password for SMTP.</param>
        public static void GetSMTPCredentials(out string username, out string password)
        {
            username = null;
            password = null;

            // The store is read only on the first call; later calls rely on the fields, which the
            // setters keep current.
            if (!_credentialsLoaded)
            {
                _encryptedUsername = lapsui.db.common.Settings.SystemSettings.GetBinary("Email", "Username", (byte[])null);
                _encryptedPassword = lapsui.db.common.Settings.SystemSettings.GetBinary("Email", "Password", (byte[])null);
                _additionalData1 = lapsui.db.common.Settings.SystemSettings.GetBinary("Email", "Entropy1", (byte[])null);
                _additionalData2 = lapsui.db.common.Settings.SystemSettings.GetBinary("Email", "Entropy2", (byte[])null);
                _credentialsLoaded = true;
            }

            // If either encrypted value is missing, both outputs stay null, even when the other
            // one exists.
            if (_encryptedUsername == null || _encryptedPassword == null) return;

            // After a set call the caches already hold the new values, so decryption runs only
            // when they were never filled in this process.
            if(_cachedUsername == null || _cachedPassword == null)
            {
                _cachedUsername = Encryption.UnSecureString(_encryptedUsername, _additionalData1);
                _cachedPassword = Encryption.UnSecureString(_encryptedPassword, _additionalData2);
            }

            // Plain-text copies are made on every call; the SecureString caches remain the
            // long-lived copy.
            username = Encryption.ReadSecureString(_cachedUsername);
            password = Encryption.ReadSecureString(_cachedPassword);
        }
        #endregion
    }
}
