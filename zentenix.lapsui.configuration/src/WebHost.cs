/*
 * Exposes the web host's settings as static properties over the "WebHost" section of
 * SystemSettings, and manages host.config, a text file of allowed host addresses in the
 * configuration directory. Every getter loads the stored value only while its backing field has no
 * value and then serves the cache. Every setter updates the cache and persists at once. Setting
 * HostIPAddress also runs ValidateIPAddress, persists the result, and then adds the address to
 * host.config if that file already exists. AppendHostAddressList and RemoveHostAddressFromList
 * read the file through ReadHostAddressListIncludingDisabled, change the dictionary it returns and
 * rewrite the whole file.
 */
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.db.common.Settings;
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;

namespace zentenix.lapsui.configuration
{
    public static class WebHost
    {
        /// <summary>
        /// Each numeric field takes the default first and then two bounds, the order the
        /// MAX_STREAM_SIZE and MAX_INPUT_VARS constants below show. For example, the semaphore
        /// timeout defaults to 30000 with bounds 10000 and 60000.
        /// </summary>
        private static readonly Int32ConfigProperty _semaphoreTimeout = new Int32ConfigProperty(30000, 10000, 60000);
        private static readonly Int32ConfigProperty _threadLimit = new Int32ConfigProperty(64, 1, 256);
        /// <summary>
        /// The ports default to 80 and 443 with bounds 1 and 65535. HTTP starts enabled and HTTPS
        /// disabled.
        /// </summary>
        private static readonly Int32ConfigProperty _httpPort = new Int32ConfigProperty(80, 1, 65535);
        private static readonly Int32ConfigProperty _httpsPort = new Int32ConfigProperty(443, 1, 65535);
        private static readonly BooleanConfigProperty _httpEnabled = new BooleanConfigProperty(true);
        private static readonly BooleanConfigProperty _httpsEnabled = new BooleanConfigProperty(false);
        /// <summary>
        /// There is no default host address. Null means unset, and ValidateIPAddress turns blank or
        /// unparsable input back into null.
        /// </summary>
        private static readonly StringConfigProperty _hostIPAddress = new StringConfigProperty(null);
        private static readonly Int32ConfigProperty _ajaxTimeoutMS = new Int32ConfigProperty(120000, 10000, 240000);
        private static readonly Int32ConfigProperty _automaticRestartOnXHealthCheckFails = new Int32ConfigProperty(0, 0, 100);
        private const int MAX_STREAM_SIZE_MIN = 1024;
        /// <summary>
        /// 128 * 1024 * 1024 is 134217728 bytes. The default, 5 * 1024 * 1024, is 5242880 bytes,
        /// and the floor is 1024.
        /// </summary>
        private const int MAX_STREAM_SIZE_MAX = 128 * 1024 * 1024;             //128 MB, which is more than enough for a reset request
        private const int MAX_STREAM_SIZE_DEFAULT = 5 * 1024 * 1024;
        private static readonly Int32ConfigProperty _maxInputStreamSizeBytes = new Int32ConfigProperty(MAX_STREAM_SIZE_DEFAULT, MAX_STREAM_SIZE_MIN, MAX_STREAM_SIZE_MAX);
        private const int MAX_INPUT_VARS_MIN = 500;
        private const int MAX_INPUT_VARS_MAX = 10000;
        private const int MAX_INPUT_VARS_DEFAULT = 2000;
        /// <summary>
        /// The file name of the host address list, joined to the configuration directory by
        /// GetHostAddressListFilename.
        /// </summary>
        private const string HOST_ADDRESS_LIST_FILENAME = "host.config";
        private static readonly Int32ConfigProperty _maxInputVarsPerRequest = new Int32ConfigProperty(MAX_INPUT_VARS_DEFAULT, MAX_INPUT_VARS_MIN, MAX_INPUT_VARS_MAX);
        private static readonly Int32ConfigProperty _sessionTimeoutMins = new Int32ConfigProperty(30, 0, 1440);
        private static EnumConfigProperty<GlobalValues.CookieSameSitePolicy> _sameSitePolicy = new EnumConfigProperty<GlobalValues.CookieSameSitePolicy>(GlobalValues.CookieSameSitePolicy.Disabled);
        private static Int32ConfigProperty _loginRateLimitMaxRequests = new Int32ConfigProperty(0, 0, 100);
        private static Int32ConfigProperty _loginRateLimitTimeLimitMins = new Int32ConfigProperty(15, 5, 3600);
        /// <summary>
        /// Both login rate limit values are stored under their property names. Requests default to
        /// 0 with bounds 0 and 100, and the window defaults to 15 with bounds 5 and 3600.
        /// </summary>
        public static int LoginRateLimitMaxRequests {
            get {
                if (!_loginRateLimitMaxRequests.HasValue) _loginRateLimitMaxRequests.Value = SystemSettings.GetInt32("WebHost", nameof(LoginRateLimitMaxRequests), _loginRateLimitMaxRequests.DefaultValue);
                return _loginRateLimitMaxRequests.Value;
            }
            set {
                _loginRateLimitMaxRequests.Value = value;
                SystemSettings.SetValue("WebHost", nameof(LoginRateLimitMaxRequests), _loginRateLimitMaxRequests.Value);
            }
        }
        public static int LoginRateLimitTimeLimitMins {
            get {
                if (!_loginRateLimitTimeLimitMins.HasValue) _loginRateLimitTimeLimitMins.Value = SystemSettings.GetInt32("WebHost", nameof(LoginRateLimitTimeLimitMins), _loginRateLimitTimeLimitMins.DefaultValue);
                return _loginRateLimitTimeLimitMins.Value;
            }
            set {
                _loginRateLimitTimeLimitMins.Value = value;
                SystemSettings.SetValue("WebHost", nameof(LoginRateLimitTimeLimitMins), _loginRateLimitTimeLimitMins.Value);
            }
        }

        /// <summary>
        /// Stored under the key "CookieSameSitePolicy", not the property name. The getter, the
        /// setter and SetDefaults all spell this key out.
        /// </summary>
        public static GlobalValues.CookieSameSitePolicy SameSitePolicy {
            get {
                if (!_sameSitePolicy.HasValue) _sameSitePolicy.Value = SystemSettings.GetEnum("WebHost", "CookieSameSitePolicy", _sameSitePolicy.DefaultValue);
                return _sameSitePolicy.Value;
            }
            set {
                _sameSitePolicy.Value = value;
                SystemSettings.SetValue("WebHost", "CookieSameSitePolicy", _sameSitePolicy.Value);
            }
        }

        public static int SemaphoreTimeout
        {
            get
            {
                // While HasValue stays true this getter does not consult SystemSettings again, so
                // a change made to the store by other means is not seen through it.
                if (!_semaphoreTimeout.HasValue) _semaphoreTimeout.Value = SystemSettings.GetInt32("WebHost", nameof(SemaphoreTimeout), _semaphoreTimeout.DefaultValue);
                return _semaphoreTimeout.Value;
            }
            set
            {
                _semaphoreTimeout.Value = value;
                SystemSettings.SetValue("WebHost", nameof(SemaphoreTimeout), _semaphoreTimeout.Value);
            }
        }

        public static int ThreadLimit
        {
            get
            {
                if (!_threadLimit.HasValue) _threadLimit.Value = SystemSettings.GetInt32("WebHost", nameof(ThreadLimit), _threadLimit.DefaultValue);
                return _threadLimit.Value;
            }
            set
            {
                _threadLimit.Value = value;
                SystemSettings.SetValue("WebHost", nameof(ThreadLimit), _threadLimit.Value);
            }
        }

        public static int HTTPPort
        {
            get
            {
                if (!_httpPort.HasValue) _httpPort.Value = SystemSettings.GetInt32("WebHost", nameof(HTTPPort), _httpPort.DefaultValue);
                return _httpPort.Value;
            }
            set
            {
                _httpPort.Value = value;
                SystemSettings.SetValue("WebHost", nameof(HTTPPort), _httpPort.Value);
            }
        }

        public static int HTTPSPort
        {
            get
            {
                if (!_httpsPort.HasValue) _httpsPort.Value = SystemSettings.GetInt32("WebHost", nameof(HTTPSPort), _httpsPort.DefaultValue);
                return _httpsPort.Value;
            }
            set
            {
                _httpsPort.Value = value;
                SystemSettings.SetValue("WebHost", nameof(HTTPSPort), _httpsPort.Value);
            }
        }

        public static bool HTTPEnabled
        {
            get
            {
                if (!_httpEnabled.HasValue) _httpEnabled.Value = SystemSettings.GetBoolean("WebHost", nameof(HTTPEnabled), _httpEnabled.DefaultValue);
                return _httpEnabled.Value;
            }
            set
            {
                _httpEnabled.Value = value;
                SystemSettings.SetValue("WebHost", nameof(HTTPEnabled), _httpEnabled.Value);
            }
        }

        public static bool HTTPSEnabled
        {
            get
            {
                if (!_httpsEnabled.HasValue) _httpsEnabled.Value = SystemSettings.GetBoolean("WebHost", nameof(HTTPSEnabled), _httpsEnabled.DefaultValue);
                return _httpsEnabled.Value;
            }
            set
            {
                _httpsEnabled.Value = value;
                SystemSettings.SetValue("WebHost", nameof(HTTPSEnabled), _httpsEnabled.Value);
            }
        }

        public static string HostIPAddress {
            get {
                if (!_hostIPAddress.HasValue) _hostIPAddress.Value = SystemSettings.GetString("WebHost", nameof(HostIPAddress), _hostIPAddress.DefaultValue);
                return _hostIPAddress.Value;
            }
            set {
                // Order matters. The field is set first because ValidateIPAddress reads it and may
                // null it, and only the validated value is persisted and appended.
                _hostIPAddress.Value = value;
                ValidateIPAddress();
                SystemSettings.SetValue("WebHost", nameof(HostIPAddress), _hostIPAddress.Value);
                // This only extends the list and never creates it. When no host.config exists, the
                // address is just saved. Append enables the entry, re-enabling it if the file held
                // it with a '#'.
                if (!string.IsNullOrWhiteSpace(_hostIPAddress.Value) && WebHost.HostAddressListExists()) WebHost.AppendHostAddressList(_hostIPAddress.Value, true);  //we have an IP address, check if we have a list already, and if so append this address
            }
        }

        public static int MaxInputStreamSizeBytes {
            get {
                // The stored key "MaxInputStreamSize" differs from the property name. SetDefaults
                // must use the same literal or the default lands under another key.
                if (!_maxInputStreamSizeBytes.HasValue) _maxInputStreamSizeBytes.Value = SystemSettings.GetInt32("WebHost", "MaxInputStreamSize", _maxInputStreamSizeBytes.DefaultValue);
                return _maxInputStreamSizeBytes.Value;
            }
            set {
                _maxInputStreamSizeBytes.Value = value;
                SystemSettings.SetValue("WebHost", "MaxInputStreamSize", _maxInputStreamSizeBytes.Value);
            }
        }

        public static int MaxInputVarsPerRequest {
            get {
                // Stored as "MaxInputVars", with default 2000 and bounds 500 and 10000.
                if (!_maxInputVarsPerRequest.HasValue) _maxInputVarsPerRequest.Value = SystemSettings.GetInt32("WebHost", "MaxInputVars", _maxInputVarsPerRequest.DefaultValue);
                return _maxInputVarsPerRequest.Value;
            }
            set {
                _maxInputVarsPerRequest.Value = value;
                SystemSettings.SetValue("WebHost", "MaxInputVars", _maxInputVarsPerRequest.Value);
            }
        }

        public static int AjaxTimeoutInMs
        {
            get
            {
                // Stored as "AjaxRequestTimeout", in milliseconds, with default 120000 and bounds
                // 10000 and 240000.
                if (!_ajaxTimeoutMS.HasValue) _ajaxTimeoutMS.Value = SystemSettings.GetInt32("WebHost", "AjaxRequestTimeout", _ajaxTimeoutMS.DefaultValue);
                return _ajaxTimeoutMS.Value;
            }
            set
            {
                _ajaxTimeoutMS.Value = value;
                SystemSettings.SetValue("WebHost", "AjaxRequestTimeout", _ajaxTimeoutMS.Value);
            }
        }

        public static int AutomaticRestartOnXHealthCheckFails {
            get {
                // Stored as "RestartOnXHealthCheckFails", with default 0 and bounds 0 and 100.
                if (!_automaticRestartOnXHealthCheckFails.HasValue) _automaticRestartOnXHealthCheckFails.Value = SystemSettings.GetInt32("WebHost", "RestartOnXHealthCheckFails", _automaticRestartOnXHealthCheckFails.DefaultValue);
                return _automaticRestartOnXHealthCheckFails.Value;
            }
            set {
                _automaticRestartOnXHealthCheckFails.Value = value;
                SystemSettings.SetValue("WebHost", "RestartOnXHealthCheckFails", _automaticRestartOnXHealthCheckFails.Value);
            }
        }

        public static int SessionTimeoutMins
        {
            get
            {
                // Default 30, with bounds 0 and 1440.
                if (!_sessionTimeoutMins.HasValue) _sessionTimeoutMins.Value = SystemSettings.GetInt32("WebHost", nameof(SessionTimeoutMins), _sessionTimeoutMins.DefaultValue);
                return _sessionTimeoutMins.Value;
            }
            set
            {
                _sessionTimeoutMins.Value = value;
                SystemSettings.SetValue("WebHost", nameof(SessionTimeoutMins), _sessionTimeoutMins.Value);
            }
        }

        /// <summary>
        /// Registers defaults under the keys the accessors use. A key string changed in an accessor
        /// must change here as well.
        /// </summary>
        public static void SetDefaults()
        {
            SystemSettings.SetDefault("WebHost", nameof(SemaphoreTimeout), _semaphoreTimeout.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(ThreadLimit), _threadLimit.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(HTTPPort), _httpPort.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(HTTPSPort), _httpsPort.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(HTTPEnabled), _httpEnabled.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(HTTPSEnabled), _httpsEnabled.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(HostIPAddress), _hostIPAddress.DefaultValue);
            SystemSettings.SetDefault("WebHost", "MaxInputStreamSize", _maxInputStreamSizeBytes.DefaultValue);
            SystemSettings.SetDefault("WebHost", "MaxInputVars", _maxInputVarsPerRequest.DefaultValue);
            SystemSettings.SetDefault("WebHost", "AjaxRequestTimeout", _ajaxTimeoutMS.DefaultValue);
            SystemSettings.SetDefault("WebHost", "RestartOnXHealthCheckFails", _automaticRestartOnXHealthCheckFails.DefaultValue);
            SystemSettings.SetDefault("WebHost", "CookieSameSitePolicy", _sameSitePolicy.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(LoginRateLimitMaxRequests), _loginRateLimitMaxRequests.DefaultValue);
            SystemSettings.SetDefault("WebHost", nameof(LoginRateLimitTimeLimitMins), _loginRateLimitTimeLimitMins.DefaultValue);
        }

        public static void ApplyUpdates(int newVersion)
        {
        }

        /// <summary>
        /// Normalises the cached host address in place. Blank becomes null. Text that
        /// IPAddress.TryParse rejects is logged as a warning and becomes null, and any exception is
        /// logged and also leaves null. On success the stored text is kept as given, and only the
        /// log shows the parsed form from ip.ToString().
        /// </summary>
        private static void ValidateIPAddress()
        {
            if (!_hostIPAddress.HasValue || string.IsNullOrWhiteSpace(_hostIPAddress.Value))
            {
                _hostIPAddress.Value = null;
                return;
            }

            try
            {
                if (!IPAddress.TryParse(_hostIPAddress.Value, out var ip))
                {
                    // HostIPAddress returns the rejected text here, because the field already has
                    // a value.
                    Log.Write("Failed to parse Host IP Address from Web Host Config: {0}", LogCat.Warning, HostIPAddress);
                    _hostIPAddress.Value = null;
                    return;
                }

                Log.Write("Host IP Address set to {0}.", LogCat.Informational, ip.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception parsing Host IP Address from Web Host Config.", ex);
                _hostIPAddress.Value = null;
            }
        }

        private static string GetHostAddressListFilename()
        {
            // Both readers and both writers resolve the path through here, so they all act on the
            // same file.
            return Path.Combine(Common.GetConfigurationDirectory(), HOST_ADDRESS_LIST_FILENAME);
        }

        public static bool HostAddressListExists()
        {

            // Gates the append in the HostIPAddress setter, which therefore never creates the
            // file.
            return File.Exists(GetHostAddressListFilename());
        }



        /// <summary>
        /// Returns the enabled host entries in file order, lowercased, de-duplicated and with '#'
        /// entries dropped. A missing file, blank content or any read error all give an empty list.
        /// </summary>
        public static List<string> ReadHostAddressList()
        {
            var orderedAddresses = GetHostAddressListFilename();

            if (!File.Exists(orderedAddresses))
            {
                return new List<string>();
            }
            try
            {
                var content = File.ReadAllText(orderedAddresses, System.Text.Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // Tokens split on CR, LF, ';', ',' and space, so "a.example,
                    // b.example;c.example" yields three entries. A '#' only disables an entry when
                    // attached to it: "# x" gives a lone '#' token, which is dropped, and an
                    // active "x".
                    var linesFound = content.Split(new[] { "\r", "\n", ";", ",", " " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    var lines = new List<string>();
                    foreach (var l in linesFound)
                    {

                        var lc = l.ToLowerInvariant().Trim();
                        Log.Write("Read host address '{0}', validating...", LogCat.Informational, lc);
                        if (lc.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                        {
                            //remove comments
                            continue;
                        }
                        // Entries that IsIPAddress accepts are kept unchanged. Others take one of
                        // two routes: a '%' entry without ':' gets one repair attempt, and
                        // anything else is treated as a host name.
                        if (!lc.IsIPAddress())
                        {
                            if (lc.Contains("%") && !lc.Contains(":"))
                            {
                                // The repair applies only to exactly 25 characters. With positions
                                // written as "aaaaabbbbccccddddeeeeeeee", the result is
                                // "aaaaa::bbbb:cccc:dddd:eeeeeeee".
                                if (lc.Length == 25)
                                {
                                    //if we just have the hex digits dump the separators in
                                    lc = lc.Substring(0, 5) + "::" + lc.Substring(5, 4) + ":" + lc.Substring(9, 4) + ":" + lc.Substring(13, 4) + ":" + lc.Substring(17);
                                }
                                if (!lc.IsIPAddress())
                                {
                                    // A '%' entry that IsIPAddress still rejects is dropped here,
                                    // whereas ReadHostAddressListIncludingDisabled keeps it as
                                    // disabled.
                                    continue;
                                }
                            }
                            else
                            {
                                // Host names go through SanitizeHostname, and an entry left blank
                                // by it is dropped.
                                lc = lc.SanitizeHostname();
                                if (string.IsNullOrWhiteSpace(lc))
                                {
                                    continue;
                                }
                            }
                        }
                        Log.Write("Host address after removing any invalid characters: '{0}'", LogCat.Informational, lc);
                        // This check applies to the final form, after any repair or sanitising.
                        // Such entries are logged and left out.
                        if (lc.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Write("Host addresses cannot start with a '-' character.", LogCat.Informational);
                        }
                        else
                        {
                            // All entries are lowercased, so this exact match removes duplicates
                            // and keeps the first position.
                            if (!lines.Contains(lc))
                            {
                                lines.Add(lc);
                            }
                        }
                    }

                    return lines;
                }

                return new List<string>();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception loading host.config file.", ex);

                // Read failures are logged and return an empty list rather than throwing.
                return new List<string>();
            }
        }

        /// <summary>
        /// Returns every entry mapped to its enabled flag. '#' entries come back as false, and so
        /// do '%' entries that still do not parse, which are kept here instead of dropped. A read
        /// error gives null, so a caller that rewrites the file does not drop its entries.
        /// </summary>
        public static Dictionary<string, bool> ReadHostAddressListIncludingDisabled()
        {
            var orderedAddresses = GetHostAddressListFilename();

            if (!File.Exists(orderedAddresses))
            {
                return new Dictionary<string, bool>();
            }
            try
            {
                var content = File.ReadAllText(orderedAddresses, System.Text.Encoding.UTF8);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    var linesFound = content.Split(new[] { "\r", "\n", ";", ",", " " }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    // Keys compare ignoring case, and a repeated entry keeps the flag of its first
                    // occurrence. So "x" then "#x" stays enabled, while "#x" then "x" stays
                    // disabled.
                    var lines = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in linesFound)
                    {

                        var lc = l.ToLowerInvariant().Trim();
                        bool useAddress = true;
                        Log.Write("Read host address '{0}', validating...", LogCat.Informational, lc);
                        if (lc.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                        {
                            //disabled host
                            useAddress = false;
                            // Only one leading '#' is removed. The rest of the entry then goes
                            // through the same checks as an enabled one.
                            lc = lc.Substring(1);
                        }
                        if (!lc.IsIPAddress())
                        {
                            if (lc.Contains("%") && !lc.Contains(":"))
                            {
                                if (lc.Length == 25)
                                {
                                    //if we just have the hex digits dump the separators in
                                    lc = lc.Substring(0, 5) + "::" + lc.Substring(5, 4) + ":" + lc.Substring(9, 4) + ":" + lc.Substring(13, 4) + ":" + lc.Substring(17);
                                }
                                if (!lc.IsIPAddress())
                                {
                                    useAddress = false;
                                }
                            }
                            else
                            {
                                lc = lc.SanitizeHostname();
                                if (string.IsNullOrWhiteSpace(lc))
                                {
                                    // Unlike a '%' entry, a host name that sanitises to blank is
                                    // dropped, enabled or not.
                                    continue;
                                }
                            }
                        }
                        Log.Write("Host address after removing any invalid characters: '{0}'", LogCat.Informational, lc);
                        if (lc.StartsWith("-", StringComparison.OrdinalIgnoreCase))
                        {
                            Log.Write("Host addresses cannot start with a '-' character.", LogCat.Informational);
                        }
                        else
                        {
                            if (!lines.ContainsKey(lc))
                            {
                                lines.Add(lc, useAddress);
                            }
                        }
                    }

                    return lines;
                }

                return new Dictionary<string, bool>();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception loading host.config file.", ex);

                return null;
            }
        }

        /// <summary>
        /// Sets or adds an entry and rewrites host.config from the dictionary, one entry per line,
        /// with '#' in front of disabled ones. With no file yet, the read gives an empty
        /// dictionary, so the file is created holding just this entry.
        /// </summary>
        public static void AppendHostAddressList(string newAddress, bool enabled = true)
        {
            var orderedAddresses = GetHostAddressListFilename();

            if (string.IsNullOrWhiteSpace(newAddress))
            {
                return;
            }
            // Lowercasing matches the form the readers produce. The address itself is not
            // validated or sanitised here; that happens on the next read.
            newAddress = newAddress.ToLowerInvariant();
            var existingList = ReadHostAddressListIncludingDisabled();
            if (existingList == null)
            {
                // A null list means the file could not be read, so nothing is written and its
                // entries stay on disk.
                return;
            }
            if (existingList.ContainsKey(newAddress))
            {
                // An existing entry keeps its place and only changes its flag.
                existingList[newAddress] = enabled;
            }
            else
            {
                existingList.Add(newAddress, enabled);
            }

            //build a string to write this as
            string fileContents = "";
            foreach (var thisAddress in existingList)
            {
                fileContents += (thisAddress.Value ? "" : "#") + thisAddress.Key + Environment.NewLine;
            }

            try
            {
                // The whole file is replaced. Write failures are logged, not thrown.
                File.WriteAllText(orderedAddresses, fileContents, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception writing to host.config file.", ex);
            }
        }

        /// <summary>
        /// Rewrites host.config without the given entry, matched ignoring case.
        /// </summary>
        public static void RemoveHostAddressFromList(string addressToRemove)
        {
            var orderedAddresses = GetHostAddressListFilename();

            if (string.IsNullOrWhiteSpace(addressToRemove))
            {
                return;
            }
            addressToRemove = addressToRemove.ToLowerInvariant();
            var existingList = ReadHostAddressListIncludingDisabled();
            // An unreadable or empty list leaves nothing to rewrite, so the file is left
            // untouched.
            if (existingList == null || existingList.Count == 0)
            {
                return;
            }
            if (existingList.ContainsKey(addressToRemove))
            {
                existingList.Remove(addressToRemove);
            }

            //build a string to write this as
            string fileContents = "";
            // The file is rewritten even when the address was absent. Separators become newlines,
            // duplicates and dropped entries disappear, and names are stored in sanitised form.
            foreach (var thisAddress in existingList)
            {
                fileContents += (thisAddress.Value ? "" : "#") + thisAddress.Key + Environment.NewLine;
            }

            try
            {
                File.WriteAllText(orderedAddresses, fileContents, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception writing to host.config file.", ex);
            }
        }

        public static bool UsingWildcard = false;
    }
}
