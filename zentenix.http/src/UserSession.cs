using System;
using System.Collections.Generic;

using zentenix.system;
using zentenix.system.Localization;
using zentenix.http.Security;

using zentenix.log;

namespace zentenix.http
{
    /// <summary>
    /// Class to manage a user's web session.
    /// </summary>
    public class UserSession
    {
        private const string CSRF_CHARACTERS = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ!£$%^&*()_+-={}[]:@~;#<>?,.";
        private const bool   EnforceUserAgentCheck = false; // Some browsers (like Firefox and IE) send UserAgent string with spaces whereas the server sees '+' instead.

        public string            SessionID { get; private set; }
        public DateTime          LastRequest { get; private set; }
        public bool              UseIntegratedAuthentication { get; set; }
        public bool              IntegratedAuthenticationForced { get; set; } = false;
        public bool              IsUsingKerberos { get; set; }
        private string           UserAgent { get; set; }
        public string            UserIPAddress { get; private set; }
        private string?          CSRFToken { get; set; }
        public int               UserSignature { get; private set; }
        public bool              LoggedIn { get; set; }
        public long              UserID { get; set; }
        public string?           Username { get; set; }
        public string?           Domain { get; set; }
        public string?           UserDistinguishedName { get; set; }
        public string?           EmailAddress { get; set; }
        public string?           UserGUID { get; set; }
        public string?           AuthenticationIdPID { get; set; }
        private Dictionary<string, object?> SessionProperties { get; set; }
        /// <summary>
        /// Determine if the last request was made by Firefox Mobile running on an Android device with no vertical navigation bar.
        /// https://stackoverflow.com/questions/50319787/firefox-android-missing-navigation-buttons-with-javascript-history-back-button
        /// </summary>
        public bool             IsFirefoxMobile { get; private set; }
        public Language?        Language { get; private set; }
        public AuthenticationMethodTypes AuthenticationMethod { get; set; } = AuthenticationMethodTypes.None;

        /// <summary>
        /// Get the user's full domain+username
        /// </summary>
        public string FullUsername
        {
            get
            {
                if ( string.IsNullOrWhiteSpace( Domain ) )
                {
                    return Username!;
                }
                return string.Format( "{0}\\{1}", Domain, Username );
            }
        }

        /// <summary>
        /// User session constructor.
        /// </summary>
        /// <param name="sessionId">Session ID.</param>
        /// <param name="userIPAddress">User's IP address.</param>
        /// <param name="ancillaryIdentifiers">Ancilliary identifiers (HTTP request headers).</param>
        public UserSession( string sessionId, string userIPAddress, IReadOnlyDictionary<string,string>? ancillaryIdentifiers )
        {
            SessionID = sessionId;
            LastRequest = DateTime.UtcNow;
            UseIntegratedAuthentication = false;
            IsUsingKerberos = false;
            UserAgent = "Unidentified";
            UserIPAddress = userIPAddress;
            LoggedIn = false;
            SessionProperties = new Dictionary<string, object?>();
            AuthenticationIdPID = null;

            // Interpret the ancilliary identifiers to determine what the UserAgent string is
            if ( ancillaryIdentifiers != null && ancillaryIdentifiers.Count > 0 )
            {
                foreach ( KeyValuePair<string, string> identifier in ancillaryIdentifiers )
                {
                    if ( identifier.Key.Equals( "User-Agent", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        UserAgent = identifier.Value;
                        // User-Agent: Mozilla/5.0 (Android 9; Mobile; rv:77.0) Gecko/77.0 Firefox/77.0         <-- actual os version don't know
                        // User-Agent: Mozilla/5.0 (Android 9; Tablet; rv:77.0) Gecko/77.0 Firefox/77.0         <-- actual os version don't know
                        // Firefox Mobile --> Mozilla/5.0 (Android 9; Mobile; rv:77.0) Gecko/77.0 Firefox/77.0
                        if ( UserAgent.Contains( "Gecko/" ) && ( UserAgent.Contains( "Mobile;" ) || UserAgent.Contains( "Tablet;" ) ) )
                        {
                            IsFirefoxMobile = true;
                        }
                    }
                    else if ( identifier.Key.Equals( "HTTP_USER_AGENT", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        UserAgent = identifier.Value;
                        if ( UserAgent.Contains( "Gecko/" ) && ( UserAgent.Contains( "Mobile;" ) || UserAgent.Contains( "Tablet;" ) ) )
                        {
                            IsFirefoxMobile = true;
                        }
                    }
                    else if ( identifier.Key.Equals( "Accept-Language", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        string? lang = HttpLanguageHeaderParser.GetHighestPriorityLanguageFromHeader( identifier.Value );
                        if ( Language != null || lang == null )
                        {
                            continue;
                        }

                        Language = new Language( lang );
                    }
                    else if ( identifier.Key.Equals( "HTTP_ACCEPT_LANGUAGE", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        string? lang = HttpLanguageHeaderParser.GetHighestPriorityLanguageFromHeader( identifier.Value );
                        if ( Language == null && lang != null )
                        {
                            Language = new Language( lang );
                        }
                    }

                }
            }

            // Generate the signature from the IP address and ancilliary identifiers (if available)
            string signature = GenerateUserIdentifier( userIPAddress, ancillaryIdentifiers );
            UserSignature = GetDeterministicHashCode( signature );

            if ( Language == null )
            {
                Language = Language.GetSystemLanguage();
            }
        }

        /// <summary>
        /// Work out if the session has timed out.
        /// </summary>
        /// <returns>True if timed out.</returns>
        public bool IsTimedOut()
        {
            TimeSpan sessionTimeout;

            if ( WebHost.SessionTimeoutMinutes == 0 )
            {
                sessionTimeout = new TimeSpan( 24, 0, 0 ); // Fall back to 1 day if 0 minutes (probably not a good idea to disable this)
            }
            else
            {
                sessionTimeout = new TimeSpan( 0, (int)( WebHost.SessionTimeoutMinutes + WebHost.SessionTimeoutCleanupAllowanceMinutes ), 0 );
            }

            return LastRequest < ( DateTime.UtcNow - sessionTimeout );
        }

        /// <summary>
        /// Reset (un-authenticate) the session.
        /// </summary>
        public void Reset()
        {
            Log.Write( "Resetting session.", LogCat.DEBUG );
            UserID = 0;
            UseIntegratedAuthentication = false;
            AuthenticationMethod = AuthenticationMethodTypes.None;
            LoggedIn = false;
            Username = null;
            Domain = null;
            UserDistinguishedName = null;
            SessionProperties.Clear();
            AuthenticationIdPID = null;
        }

        /// <summary>
        /// Send user info to log.
        /// </summary>
        public void Dump()
        {
            Log.Write( "Session dump for user {0}\\{1}.", zentenix.log.LogCat.DEBUG, ( Domain ?? "" ), ( Username ?? "(unidentified)" ) );
            Log.Write( "  User Agent: {0}", zentenix.log.LogCat.DEBUG, UserAgent );
            Log.Write( "  IP Address: {0}", zentenix.log.LogCat.DEBUG, UserIPAddress );
            Log.Write( "  CSRF Token: {0}", zentenix.log.LogCat.DEBUG, string.IsNullOrWhiteSpace( CSRFToken ) ? "Not Supplied" : ( CSRFToken!.Length.ToString() + " chars" ) );
            Log.Write( "  Logged In: {0}", zentenix.log.LogCat.DEBUG, LoggedIn );
            Log.Write( "  Authentication Method: {0}", zentenix.log.LogCat.DEBUG, AuthenticationMethod );
            Log.Write( "  Authentication IdP ID: {0}", zentenix.log.LogCat.DEBUG, AuthenticationIdPID );
        }

        /// <summary>
        /// Create a deterministic string hash.
        /// </summary>
        /// <param name="str">String to create hash from.</param>
        /// <returns>Integer hash key.</returns>
        private int GetDeterministicHashCode( string str )
        {
            int hash1 = (5381<<16) + 5381;
            int hash2 = hash1;

            for ( int i = 0; i < str.Length; i += 2 )
            {
                hash1 = ( ( hash1 << 5 ) + hash1 ) ^ str[i];
                if ( i == str.Length - 1 )
                {
                    break;
                }
                hash2 = ( ( hash2 << 5 ) + hash2 ) ^ str[i + 1];
            }

            return hash1 + ( hash2 * 1566083941 );
        }

        /// <summary>
        /// Generate a unique signature for this user based on the ancilliary identifiers.
        /// </summary>
        /// <param name="userIPAddress">IP address of user.</param>
        /// <param name="ancillaryIdentifiers">Ancilliary identifiers (HTTP request headers).</param>
        private string GenerateUserIdentifier( string userIPAddress, IReadOnlyDictionary<string,string>? ancillaryIdentifiers )
        {
            string identifier = "";

            if ( ancillaryIdentifiers != null && ancillaryIdentifiers.Count > 0 )
            {
                foreach ( KeyValuePair<string,string> pair in ancillaryIdentifiers )
                {
                    identifier = identifier + pair.Value;
                }
            }

            if ( string.IsNullOrWhiteSpace( identifier ) )
            {
                identifier = "USERSIGNATURE--" + userIPAddress; // Unknown and not enough info, just use the IP not quite as good but better than nothing
            }
            else
            {
                identifier = identifier + userIPAddress;
            }

            return identifier;
        }

        /// <summary>
        /// Validate some of the session information from the client.
        /// </summary>
        /// <param name="userIPAddress">User IP Address.</param>
        /// <param name="ancillaryIdentifiers">Ancilliary identifiers (HTTP request headers).</param>
        /// <returns>True if validation successful.</returns>
        public bool Validate( string userIPAddress, IReadOnlyDictionary<string,string>? ancillaryIdentifiers )
        {
            LastRequest = DateTime.UtcNow;

            // Calculate the user identifier signature
            string userAgent = "Unidentified";
            if ( ancillaryIdentifiers != null && ancillaryIdentifiers.Count > 0 )
            {
                foreach ( KeyValuePair<string, string> identifier in ancillaryIdentifiers )
                {
                    if ( identifier.Key.Equals( "User-Agent", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        userAgent = identifier.Value;
                        break;
                    }
                    else if ( identifier.Key.Equals( "HTTP_USER_AGENT", StringComparison.InvariantCultureIgnoreCase ) )
                    {
                        userAgent = identifier.Value;
                        break;
                    }
                }
            }

            string signature = GenerateUserIdentifier( userIPAddress, ancillaryIdentifiers );
            int thisSignature = GetDeterministicHashCode( signature );

            // This is all the explicit user identifying info we have:
            // User-Agent
            // User IP Address
            // Username
            // Session ID
            if ( !string.Equals( userIPAddress, UserIPAddress, StringComparison.OrdinalIgnoreCase ) )
            {
                Log.Write( "User IP address mismatch - Submitted: \"{0}\", Expected: \"{1}\"", zentenix.log.LogCat.WARN, userIPAddress, UserIPAddress );
                return false;
            }
            if ( UserSignature != thisSignature )
            {
                Log.Write( "User signature mismatch - Submitted: \"{0}\", Expected: \"{1}\"", zentenix.log.LogCat.WARN, thisSignature, UserSignature );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get the existing CSRF token or generate a new one if it doesn't exist.
        /// </summary>
        /// <returns>CSRF token string.</returns>
        public string GetCSRFToken()
        {
            if ( string.IsNullOrWhiteSpace( CSRFToken ) )
            {
                CSRFToken = RandomGenerator.RandomString( 24, 30, CSRF_CHARACTERS );
            }

            return CSRFToken;
        }

        /// <summary>
        /// Verify the CSRF token is what we expected to be received.
        /// </summary>
        public bool VerifyCSRFToken( string token )
        {
            if ( string.IsNullOrWhiteSpace( token ) )
            {
                return false;
            }
            if ( string.IsNullOrWhiteSpace( CSRFToken ) )
            {
                return false;
            }
            if ( String.CompareOrdinal( token, CSRFToken ) != 0 )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Determines if an arbitrary session variable exists by its key.
        /// </summary>
        /// <param name="key">Variable Key</param>
        /// <returns>True if it exists.</returns>
        public bool SessionPropertyExists( string key )
        {
            return SessionProperties.ContainsKey( key );
        }

        /// <summary>
        /// Gets an arbitrary session variable (as type T) by its key.
        /// </summary>
        /// <typeparam name="T">Type of variable.</typeparam>
        /// <param name="key">Variable Key.</param>
        /// <param name="defaultValue">Default value if not found.</param>
        /// <returns>Value of type T.</returns>
        public T GetSessionProperty<T>( string key, T defaultValue = default )
        {
            if ( !SessionProperties.ContainsKey( key ) )
            {
                return defaultValue;
            }

            try
            {
                return (T)SessionProperties[key];
            }
            catch ( InvalidCastException )
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Set an arbitrary session property.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <param name="value">Variable value.</param>
        public void SetSessionProperty( string key, string value )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties[key] = value;
            }
            else
            {
                SessionProperties.Add( key, value );
            }
        }

        /// <summary>
        /// Set an arbitrary session property.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <param name="value">Variable value.</param>
        public void SetSessionProperty( string key, int value )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties[key] = value;
            }
            else
            {
                SessionProperties.Add( key, value );
            }
        }

        /// <summary>
        /// Set an arbitrary session property.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <param name="value">Variable value.</param>
        public void SetSessionProperty( string key, long value )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties[key] = value;
            }
            else
            {
                SessionProperties.Add( key, value );
            }
        }

        /// <summary>
        /// Set an arbitrary session property.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <param name="value">Variable value.</param>
        public void SetSessionProperty( string key, byte[] value )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties[key] = value;
            }
            else
            {
                SessionProperties.Add( key, value );
            }
        }

        /// <summary>
        /// Set an arbitrary session property.
        /// </summary>
        /// <param name="key">Variable key.</param>
        /// <param name="value">Variable value.</param>
        public void SetSessionProperty( string key, object? value )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties[key] = value;
            }
            else
            {
                SessionProperties.Add( key, value );
            }
        }

        /// <summary>
        /// Remove an arbitrary session variable.
        /// </summary>
        /// <param name="key">Variable key.</param>
        public void ClearSessionProperty( string key )
        {
            if ( SessionProperties.ContainsKey( key ) )
            {
                SessionProperties.Remove( key );
            }
        }
    }
}
