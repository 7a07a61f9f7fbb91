/*
 * Holds the settings the service needs as a remote management client: the enabled flag, the port,
 * the remote URI and server IPs, the user domain and username, and the key material for the
 * exchange. The values sit in the store under the RemoteManagementClient section. Each getter
 * reads its key only while the matching field has no value, and each setter writes through. Only
 * the private key is transformed on the way in and out. SetClientKeys protects it before storing
 * it, and ClientPrivateKey unprotects it on first read, so the field in memory holds the plain
 * key.
 */
using System.Text;

namespace zentenix.lapsui.configuration
{
    public static class RemoteManagementClient
    {

        private static BooleanConfigProperty _remoteManagementEnabled = new BooleanConfigProperty(false);
        /// <summary>
        /// The default port is 4437, and the constructor bounds of 1 to 65535 cover the full range
        /// of TCP/UDP port numbers.
        /// </summary>
        private static Int32ConfigProperty _managementPort = new Int32ConfigProperty(4437, 1, 65535);
        private static StringConfigProperty _remoteUri = new StringConfigProperty(null);
        private static StringConfigProperty _remoteServerIps = new StringConfigProperty(null);
        private static StringConfigProperty _remoteDomain = new StringConfigProperty(null);
        /// <summary>
        /// The string settings default to null, which is also the fallback passed to their store
        /// reads.
        /// </summary>
        private static StringConfigProperty _remoteUsername = new StringConfigProperty(null);

        /// <summary>
        /// This service's key pair for the management exchange (the private key stored protected)
        /// and the remote host's public key, each read once and cached.
        /// </summary>
        private static StringConfigProperty _clientPrivateKey = new StringConfigProperty(null);
        private static StringConfigProperty _clientPublicKey = new StringConfigProperty(null);
        private static StringConfigProperty _hostPublicKey = new StringConfigProperty(null);

        public const string SHARED_KEY_SESSION_PROPERTY = "sharedkey";
        public const string CLIENT_PUBLIC_KEY_SESSION_PROPERTY = "clientkey";

        public static bool RemoteManagementEnabled
        {
            get
            {
                if (!_remoteManagementEnabled.HasValue)
                {
                    _remoteManagementEnabled.Value = db.common.Settings.SystemSettings.GetBoolean("RemoteManagementClient", "Enabled", _remoteManagementEnabled.DefaultValue);
                }
                return _remoteManagementEnabled.Value;
            }

            set
            {
                // The setter persists at once; there is no separate save step, so each assignment
                // is one store write.
                _remoteManagementEnabled.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "Enabled", _remoteManagementEnabled.Value);
            }
        }

        public static int ManagementPort
        {
            get
            {
                if (!_managementPort.HasValue)
                {
                    _managementPort.Value = db.common.Settings.SystemSettings.GetInt32("RemoteManagementClient", "Port", _managementPort.DefaultValue);
                }
                return _managementPort.Value;
            }
            set
            {
                _managementPort.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "Port", _managementPort.Value);
            }
        }

        public static string RemoteURI
        {
            get
            {
                if (!_remoteUri.HasValue)
                {
                    _remoteUri.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "RemoteURI", _remoteUri.DefaultValue);
                }
                return _remoteUri.Value;
            }
            set
            {
                _remoteUri.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "RemoteURI", _remoteUri.Value);
            }
        }

        public static string RemoteServerIPs
        {
            get
            {
                if (!_remoteServerIps.HasValue)
                {
                    // The store key RemoteIP differs from the property name; the getter, setter
                    // and SetDefaults must keep using the same string.
                    _remoteServerIps.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "RemoteIP", _remoteServerIps.DefaultValue);
                }
                return _remoteServerIps.Value;
            }
            set
            {
                _remoteServerIps.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "RemoteIP", _remoteServerIps.Value);
            }
        }

        public static string RemoteDomain
        {
            get
            {
                if (!_remoteDomain.HasValue)
                {
                    // Stored under UserDomain, not the property name; keep the key identical in
                    // the getter, setter and SetDefaults.
                    _remoteDomain.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "UserDomain", _remoteDomain.DefaultValue);
                }
                return _remoteDomain.Value;
            }
            set
            {
                _remoteDomain.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "UserDomain", _remoteDomain.Value);
            }
        }

        public static string RemoteUsername
        {
            get
            {
                if (!_remoteUsername.HasValue)
                {
                    _remoteUsername.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "Username", _remoteUsername.DefaultValue);
                }
                return _remoteUsername.Value;
            }
            set
            {
                _remoteUsername.Value = value;
                db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "Username", _remoteUsername.Value);
            }
        }

        public static string ClientPrivateKey
        {
            get
            {
                if (!_clientPrivateKey.HasValue)
                {
                    // The stored form is the protected text written by SetClientKeys, or the null
                    // default when the store returns the fallback.
                    string stored = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "ClientPrivateKey", _clientPrivateKey.DefaultValue);
                    // A null or empty stored value is passed back unchanged, so UnProtect is only
                    // called on real stored text; the unprotected result is what stays in the
                    // field.
                    _clientPrivateKey.Value = string.IsNullOrEmpty(stored) ? stored : zentenix.system.Security.Encryption.UnProtect(stored);
                }
                return _clientPrivateKey.Value;
            }
        }

        public static string ClientPublicKey
        {
            get
            {
                if (!_clientPublicKey.HasValue)
                {
                    // Kept in plain text, unlike the private key, and read-only here: only
                    // SetClientKeys assigns it.
                    _clientPublicKey.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "ClientPublicKey", _clientPublicKey.DefaultValue);
                }
                return _clientPublicKey.Value;
            }
        }

        public static string HostPublicKey
        {
            get
            {
                if (!_hostPublicKey.HasValue)
                {
                    // This class has no setter or writer for this value; it is only read from the
                    // store.
                    _hostPublicKey.Value = db.common.Settings.SystemSettings.GetString("RemoteManagementClient", "HostPublicKey", _hostPublicKey.DefaultValue);
                }
                return _hostPublicKey.Value;
            }
        }

        /// <summary>
        /// Replaces the client key pair. The fields receive the plain keys, matching what the
        /// getters hold after their first read. The store receives the private key in protected
        /// form and the public key as given, so the stored private key is readable again only
        /// through ClientPrivateKey's UnProtect.
        /// </summary>
        public static void SetClientKeys(string privateKey, string publicKey)
        {
            _clientPrivateKey.Value = privateKey;
            _clientPublicKey.Value = publicKey;
            db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "ClientPrivateKey", zentenix.system.Security.Encryption.Protect(privateKey));
            db.common.Settings.SystemSettings.SetValue("RemoteManagementClient", "ClientPublicKey", _clientPublicKey.Value);
        }


        /// <summary>
        /// Seeds the six connection settings, using the same section and key strings as their
        /// accessors.
        /// </summary>
        public static void SetDefaults()
        {
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "Enabled", _remoteManagementEnabled.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "Port", _managementPort.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "RemoteURI", _remoteUri.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "RemoteIP", _remoteServerIps.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "UserDomain", _remoteDomain.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("RemoteManagementClient", "Username", _remoteUsername.DefaultValue);
        }

        public static void ApplyUpdates(int newVersion)
        {
        }
    }
}
