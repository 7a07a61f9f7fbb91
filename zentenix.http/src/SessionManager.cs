using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Linq;

using zentenix.log;
using zentenix.http.Security;

namespace zentenix.http
{
    /// <summary>
    /// Class to manage client web sessions.
    /// </summary>
    public static class SessionManager
    {
        private readonly static string[] HTTP_IP_FORWARDING_HEADERS = new string[] { "HTTP_X_FORWARDED_FOR",
                                                                                     "HTTP_FORWARDED_FOR",
                                                                                     "HTTP_X_FORWARDED",
                                                                                     "X-Forwarded-For" };

        private static ConcurrentDictionary<string, UserSession> _sessions = new ConcurrentDictionary<string, UserSession>();
        private const string SESSION_ID_ADD_CHARS = "0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ-";

        private static readonly Dictionary<string,string> identifyingHeaderNames = new Dictionary<string, string>( StringComparer.InvariantCultureIgnoreCase )
        {
            { "HTTP_USER_AGENT", "HTTP_USER_AGENT" },
            { "HTTP_ACCEPT_LANGUAGE", "HTTP_ACCEPT_LANGUAGE" },
            { "HTTP_DNT", "HTTP_DNT" },
            { "HTTP_SEC_GPC", "HTTP_SEC_GPC" },
            { "User-Agent", "HTTP_USER_AGENT" },
            { "Accept-Language", "HTTP_ACCEPT_LANGUAGE" },
            { "dnt", "HTTP_DNT" },
            { "sec-gpc", "HTTP_SEC_GPC" }
        };

        /// <summary>
        /// Get the IP address of the client from the request.
        /// </summary>
        /// <param name="request">HttpListenerRequest object.</param>
        /// <returns>IP address of the requestor (if found).</returns>
        public static string GetClientIPAddress(HttpListenerRequest request)
        {
            // Return the real IP address if the request is being forwarded by a local proxy or return the original IP address.
            if ( IPAddress.IsLoopback( request.RemoteEndPoint.Address ) )
            {
                foreach ( string headerKey in HTTP_IP_FORWARDING_HEADERS )
                {
                    string? fwdHeader = request.Headers[headerKey];

                    if ( !string.IsNullOrWhiteSpace( fwdHeader ) )
                    {
                        return fwdHeader;
                    }
                }
            }

            return request.RemoteEndPoint.Address.ToString();
        }

        /// <summary>
        /// Get a UserSession from the sessions list.
        /// </summary>
        /// <param name="sessionHandle">Session handle value.</param>
        /// <param name="request">HTTP listener request object.</param>
        /// <param name="session">Output session.</param>
        public static void GetSession( string sessionHandle, HttpListenerRequest request, out UserSession? session )
        {
            session = null;
            if ( _sessions.ContainsKey( sessionHandle ) )
            {
                IReadOnlyDictionary<string, string> ancillaryIdentifiers = getAncillaryIdentifiers( request.Headers );

                if ( _sessions[sessionHandle].Validate( GetClientIPAddress( request ), ancillaryIdentifiers ) )
                {
                    session = _sessions[sessionHandle];
                    return;
                }

                Log.Write( "Session could not be validated.", LogCat.WARN );

                RemoveSession( sessionHandle );
            }
        }

        /// <summary>
        /// Get a list of active sessions.
        /// </summary>
        /// <returns>List of user sessions.</returns>
        public static IReadOnlyList<UserSession> GetActiveSessions()
        {
            IReadOnlyList<UserSession> activeSessions = _sessions.Values.Where( s => s.LoggedIn )
                                                                        .OrderBy( s => s.FullUsername )
                                                                        .ThenByDescending( s => s.LastRequest )
                                                                        .ToList();

            return activeSessions;
        }

        private static void DumpHeaders( HttpListenerRequest request )
        {
            if ( request.Headers == null || request.Headers.Count == 0 || !request.Headers.HasKeys() )
            {
                return;
            }

            foreach ( string? key in request.Headers.AllKeys )
            {
                try
                {
                    if ( string.IsNullOrWhiteSpace( key ) )
                    {
                        continue;
                    }

                    string headerValue = request.Headers[key] ?? "[NULL]";
                    if ( key.Equals( "Authorization", StringComparison.OrdinalIgnoreCase ) ||
                         key.Equals( "Proxy-Authorization", StringComparison.OrdinalIgnoreCase ) ||
                         key.Equals( "Cookie", StringComparison.OrdinalIgnoreCase ) )
                    {
                        headerValue = "[REDACTED]";
                    }

                    Log.Write( "{0}={1}", LogCat.DEBUG, key, headerValue );
                }
                catch ( Exception ex )
                {
                    Log.WriteException( "Exception getting header '{0}'.", ex, key );
                }
            }
        }

        /// <summary>
        /// Dump session ids to the log.
        /// </summary>
        public static void DumpSessionIds()
        {
            foreach ( string key in _sessions.Keys )
            {
            }
        }

        /// <summary>
        /// Check if header name is approved identifier.
        /// </summary>
        /// <param name="headerName">Header name.</param>
        /// <returns>True if header name is approved identifier.</returns>
        private static bool IsApprovedIdentifierHeader( string headerName )
        {
            if ( identifyingHeaderNames.ContainsKey( headerName ) )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get the unique identifiers given in HTTP headers.
        /// </summary>
        /// <param name="headers">HTTP request headers.</param>
        /// <returns>Dictionary of ancilliary identifiers and associated values.</returns>
        private static IReadOnlyDictionary<string,string> getAncillaryIdentifiers( System.Collections.Specialized.NameValueCollection headers )
        {
            SortedDictionary<string, string> ancillaryIdentifiers = new SortedDictionary<string, string>();

            if ( headers == null || headers.Count == 0 || !headers.HasKeys() )
            {
                return ancillaryIdentifiers;
            }

            foreach ( string? key in headers.AllKeys )
            {
                try
                {
                    if ( string.IsNullOrWhiteSpace( key ) )
                    {
                        continue;
                    }

                    if ( !IsApprovedIdentifierHeader( key ) )
                    {
                        continue;
                    }

                    ancillaryIdentifiers.Add( key, headers[key] ?? "NULL" );
                }
                catch ( Exception ex )
                {
                    Log.WriteException( "Exception getting header '{0}'.", ex, key );
                }
            }

            return ancillaryIdentifiers;
        }

        /// <summary>
        /// Start a session.
        /// </summary>
        /// <param name="request">HTTP listener request.</param>
        /// <param name="session">Output user session.</param>
        /// <param name="sessionHandle">Output session handle.</param>
        public static void StartSession( HttpListenerRequest request, out UserSession session, out string sessionHandle )
        {
            sessionHandle = generateSessionHandle();
            IReadOnlyDictionary<string,string> ancillaryIdentifiers = getAncillaryIdentifiers( request.Headers );

            session = new UserSession( sessionHandle, GetClientIPAddress( request ), ancillaryIdentifiers );

            if ( !_sessions.TryAdd( sessionHandle, session ) )
            {
                Log.Write( "Failed to store session.", LogCat.WARN );
            }
        }

        /// <summary>
        /// Remove a session from the sessions list.
        /// </summary>
        /// <param name="sessionHandle">Session ID handle.</param>
        public static void RemoveSession( string sessionHandle )
        {
            if ( _sessions.ContainsKey( sessionHandle ) )
            {
                UserSession? session = null;
                _sessions.TryRemove( sessionHandle, out session );
            }
        }

        /// <summary>
        /// Remove timed out sessions from the sessions list.
        /// </summary>
        public static int RemoveTimedOutSessions()
        {
            List<string> timedOutSessionIDs = new List<string>();

            foreach ( KeyValuePair<string, UserSession?> pair in _sessions )
            {
                if ( pair.Value != null && pair.Value.IsTimedOut() )
                {
                    timedOutSessionIDs.Add( pair.Key );
                }
            }

            foreach ( string sessionID in timedOutSessionIDs )
            {
                RemoveSession( sessionID );
            }

            return timedOutSessionIDs.Count;
        }

        /// <summary>
        /// Generate a cryptographically strong random string for use as a session handle.
        /// </summary>
        /// <returns>Random string.</returns>
        private static string generateSessionHandle()
        {
            return RandomGenerator.RandomString( 24, 32, SESSION_ID_ADD_CHARS );
        }
    }
}
