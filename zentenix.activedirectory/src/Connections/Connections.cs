/*
 * Opens Active Directory connections in two forms, a DirectoryEntry bound to a resolved LDAP path
 * and an LdapConnection bound to a server and port, behind one base class that holds the shared
 * settings and the Connected flag. Connect calls the subclass's DoConnect and sets Connected only
 * when that returns true, and Dispose and Disconnect call DoDisconnect only after such a success.
 * The public constructors copy ports, SSL, credentials and referral settings from a
 * DomainQueryConfig and then connect at once, so callers receive an object that has already tried
 * to bind. Domain controller or global catalog names come from DomainControllerCache unless
 * discovery is switched off.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using zentenix.activedirectory.LDAP;
using zentenix.log;
using zentenix.system.ExtensionMethods;

using DirectoryServices = System.DirectoryServices;

namespace zentenix.activedirectory.Connections
{
    /// <summary>
    /// An abstract base object for Active Directory connections.
    /// </summary>
    abstract class ActiveDirectoryConnector : IDisposable
    {
        public string Server { get; set; } = string.Empty;

        /// <summary>
        /// Default LDAP port; every public subclass constructor overwrites it from the config's
        /// LDAP, LDAPS or global catalog port.
        /// </summary>
        public int Port { get; set; } = 389;

        public bool EnableSSL { get; set; } = false;

        public string Username { get; set; } = null;

        public string Password { get; set; } = null;

        /// <summary>
        /// In the LDAP connector, true means a Negotiate bind; a failed bind clears it and retries
        /// once with Kerberos.
        /// </summary>
        public bool NTLMFallback { get; set; } = true;

        public bool Writable { get; set; } = false;

        /// <summary>
        /// Minutes, turned into LdapConnection.Timeout; the default of 15 gives new TimeSpan(0, 15,
        /// 0).
        /// </summary>
        public int ConnectTimeoutMins { get; set; } = 15;

        /// <summary>
        /// Set only by Connect on success and never reset in this class, so it also gates whether
        /// Disconnect does anything.
        /// </summary>
        public bool Connected { get; private set; } = false;

        /// <summary>
        /// Exceptions from DoConnect pass through unchanged, and Connected stays false for them.
        /// </summary>
        public bool Connect()
        {
            if (DoConnect())
            {
                Connected = true;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Skips DoDisconnect unless an earlier Connect succeeded, so disposing an object that
        /// never connected releases nothing.
        /// </summary>
        public void Disconnect()
        {
            if (!Connected)
            {
                return;
            }

            DoDisconnect();
        }

        /// <summary>
        /// Standard dispose pattern: the protected overload does the work and the finalizer call is
        /// suppressed.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            Disconnect();
        }

        protected abstract bool DoConnect();
        protected abstract void DoDisconnect();
    }

    internal class DirectoryEntryConnector : ActiveDirectoryConnector
    {
        /// <summary>
        /// Bit flags combined with |; Default is ChaseAllReferrals alone, so discovery stays on and
        /// the connection is read-only unless Writeable is added.
        /// </summary>
        [Flags]
        public enum ConnectorOptions
        {
            None = 0,
            Writeable = 1,
            ConnectToGlobalCatalog = 2,
            ChaseAllReferrals = 4,
            DisableControllerDiscovery = 8,
            Default = ChaseAllReferrals
        }

        public DirectoryServices.DirectoryEntry Entry { get; set; } = null;

        public bool ChaseAllReferrals { get; private set; } = true;

        public string ConnectedDomainController { get; private set; } = null;

        public LdapPath Path { get; private set; } = null;

        public bool DisableControllerDiscovery { get; private set; } = false;

        public DirectoryEntryConnector() : base() { }

        /// <summary>
        /// SetPath runs first because DoConnect needs Path; the port chosen here is kept on the
        /// object, while SetPath puts its own port into Path.
        /// </summary>
        public DirectoryEntryConnector(string ldapPath, DomainQueryConfig config, ConnectorOptions options) : this()
        {
            SetPath(ldapPath, config, options);

            // Global catalog flag plus SSL selects LDAPSGlobalCatalogPort_SSL, global catalog
            // without SSL selects LDAPGlobalCatalogPort, and otherwise LDAPPort_SSL or LDAPPort
            // follows the SSL setting.
            Port = (options & ConnectorOptions.ConnectToGlobalCatalog) == ConnectorOptions.ConnectToGlobalCatalog ? (config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort) : (config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort);
            EnableSSL = config.LDAPSSLEnabled;
            Username = config.Username;
            Password = config.Password;
            Writable = (options & ConnectorOptions.Writeable) == ConnectorOptions.Writeable;
            // Both sides must agree: config false with the option set, or config true with the
            // option clear, both give false.
            ChaseAllReferrals = config.ChaseAllReferrals && ((options & ConnectorOptions.ChaseAllReferrals) == ConnectorOptions.ChaseAllReferrals);

            DisableControllerDiscovery = (options & ConnectorOptions.DisableControllerDiscovery) == ConnectorOptions.DisableControllerDiscovery;

            // DoConnect of this class returns true whenever it builds the entry, so a bad path or
            // credentials mostly show up on the first use of Entry, not here.
            if (!Connect())
            {
                throw new OperationCanceledException("Failed to connect to Active Directory.");
            }
        }

        /// <summary>
        /// Bool form of the options constructor; the two-argument call in
        /// GetLAPSPropertyPermissions binds here and gets a read-only, non-global-catalog
        /// connection with referral chasing requested.
        /// </summary>
        public DirectoryEntryConnector(string ldapPath, DomainQueryConfig config, bool writable = false, bool connectToGC = false, bool chaseAllReferrals = true)
        {
            ConnectorOptions options = ConnectorOptions.None;

            if (writable)
            {
                options |= ConnectorOptions.Writeable;
            }

            if (connectToGC)
            {
                options |= ConnectorOptions.ConnectToGlobalCatalog;
            }

            if (chaseAllReferrals)
            {
                options |= ConnectorOptions.ChaseAllReferrals;
            }

            SetPath(ldapPath, config, options);

            Port = connectToGC ? (config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort) : (config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort);
            EnableSSL = config.LDAPSSLEnabled;
            Username = config.Username;
            Password = config.Password;
            Writable = writable;
            ChaseAllReferrals = config.ChaseAllReferrals && chaseAllReferrals;

            if (!Connect())
            {
                throw new OperationCanceledException("Failed to connect to Active Directory.");
            }
        }

        /// <summary>
        /// Named-argument form used by the container queries. checkServer runs domain controller
        /// discovery; serverBind marks the path as naming a server (a null path binds to the
        /// discovered controller); bypassSSLCheck has nothing to bypass here, since a
        /// DirectoryEntry leaves the certificate check to the system.
        /// </summary>
        public DirectoryEntryConnector(string ldapPath, DomainQueryConfig config, bool bypassSSLCheck, bool serverBind, bool checkServer, ConnectorOptions options = ConnectorOptions.Default)
            : this(ldapPath, config, checkServer ? options : options | ConnectorOptions.DisableControllerDiscovery)
        {
            // Added after the chained constructor has already created Entry, so the flag is OR-ed
            // into its existing authentication type.
            if (serverBind)
            {
                Entry.AuthenticationType |= DirectoryServices.AuthenticationTypes.ServerBind;
            }
        }

        /// <summary>
        /// Parses the path, then swaps its server part for a discovered controller unless
        /// DisableControllerDiscovery is set, and stores the result in Path for DoConnect.
        /// </summary>
        public void SetPath(string ldapPath, DomainQueryConfig config, ConnectorOptions options)
        {
            LdapPath newPath = new LdapPath(ldapPath, LdapParseFlag.ReplaceDomainFromDistinguishedName);

            // Global catalog mode is taken either from the option or from a path already written
            // with the global catalog protocol.
            if ((options & ConnectorOptions.ConnectToGlobalCatalog) == ConnectorOptions.ConnectToGlobalCatalog || newPath.Protocol == LdapProtocol.GlobalCatalog)
            {
                if ((options & ConnectorOptions.DisableControllerDiscovery) != ConnectorOptions.DisableControllerDiscovery)
                {
                    ConnectedDomainController = DomainControllerCache.GetGlobalCatalogServer(config.Username, config.Password, config.TryToFindDCInSameSite);

                    newPath.DomainOrServer = ConnectedDomainController;

                    // The path components are dropped, so the entry targets the root of the
                    // discovered global catalog server instead of the requested object.
                    newPath.Path.Clear();
                }

                // Set even when discovery is off, so a plain LDAP path is rewritten to the global
                // catalog protocol.
                newPath.Protocol = LdapProtocol.GlobalCatalog;

                // Same port rule as the constructors: SSL picks LDAPSGlobalCatalogPort_SSL,
                // otherwise LDAPGlobalCatalogPort.
                newPath.Port = config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort;
            }
            else
            {
                if ((options & ConnectorOptions.DisableControllerDiscovery) != ConnectorOptions.DisableControllerDiscovery)
                {
                    ConnectedDomainController = DomainControllerCache.GetDomainController(newPath.DomainOrServer, config.Username, config.Password, (options & ConnectorOptions.Writeable) == ConnectorOptions.Writeable, config.TryToFindDCInSameSite);

                    // A blank discovery result leaves the domain or server taken from the parsed
                    // path in place.
                    if (!string.IsNullOrWhiteSpace(ConnectedDomainController))
                    {
                        Log.Write("Provided domain controller: " + ConnectedDomainController, LogCat.Debug);

                        newPath.DomainOrServer = ConnectedDomainController;
                    }
                }

                newPath.Port = config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort;
            }

            Path = newPath;
        }

        protected override bool DoConnect()
        {
            // Path is null until SetPath has run, so the parameterless constructor followed by
            // Connect throws here.
            if (Path == null || !Path.Initialised)
            {
                throw new NullReferenceException(nameof(Path));
            }

            Entry = new DirectoryServices.DirectoryEntry(Path.ToString(LdapFormatOptions.Default));

            if (Entry == null)
            {
                Log.Write("Failed to get directory entry to {0}.", LogCat.Debug, Path);

                return false;
            }

            // Credentials are applied only when both are non-blank; otherwise the entry binds as
            // the current Windows security context.
            if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
            {
                Entry.Username = Username;
                Entry.Password = Password;
            }

            // OR-ed onto the existing flags: SSL uses Secure with SecureSocketsLayer, and a plain
            // connection uses Secure with Signing and Sealing.
            Entry.AuthenticationType |= (EnableSSL ? (DirectoryServices.AuthenticationTypes.Secure | DirectoryServices.AuthenticationTypes.SecureSocketsLayer) : (DirectoryServices.AuthenticationTypes.Secure | DirectoryServices.AuthenticationTypes.Signing | DirectoryServices.AuthenticationTypes.Sealing));

            // Seems to cause problems running .NET 4.6 against a default AD install (including a domain you haven't previously configured DCs as referral chasing can work).
            if (ChaseAllReferrals)
            {
                try
                {
                    // A failure here is only logged, so the connection continues with the entry's
                    // default referral setting.
                    Entry.Options.Referral = DirectoryServices.ReferralChasingOption.All;
                }
                catch (Exception ex)
                {
                    Log.Write("Failed to enable Referral Chasing for this Active Directory connection. The error given by AD was: {0}. The process will attempt to continue without it.", LogCat.Debug, ex.Message);
                }
            }

            return true;
        }

        protected override void DoDisconnect()
        {
            if (Entry != null)
            {
                Entry.Dispose();
                Entry = null;
            }
        }
    }

    /// <summary>
    /// Wraps System.DirectoryServices.Protocols: DoConnect builds and binds Connection, and the
    /// SendRequest methods forward to it afterwards.
    /// </summary>
    internal class LDAP : ActiveDirectoryConnector
    {
        public LdapConnection Connection { get; set; } = null;

        public bool ChaseAllReferrals { get; private set; } = true;

        public LDAP() : base() { }

        /// <summary>
        /// When connectToGC is true, the server is the discovered global catalog; otherwise Server
        /// stays empty.
        /// </summary>
        public LDAP(DomainQueryConfig config, string path = null, bool writable = false, bool connectToGC = false) : this()
        {
            if (connectToGC)
            {
                Port = config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort;

                string server = DomainControllerCache.GetGlobalCatalogServer(config.Username, config.Password, config.TryToFindDCInSameSite);

                Log.Write("Global Catalog Name: {0}", LogCat.Debug, server);

                Server = server;
            }
            else
            {
                Port = config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort;
            }

            EnableSSL = config.LDAPSSLEnabled;
            Username = config.Username;
            Password = config.Password;
            Writable = writable;
            ChaseAllReferrals = config.ChaseAllReferrals;

            // The result is not checked, so a failed bind leaves Connected false instead of
            // throwing as the DirectoryEntry connector does.
            Connect();
        }

        public void SetServer(string server)
        {
            Server = server;
        }

        /// <summary>
        /// Changes only the stored values; they take effect on the next Connect.
        /// </summary>
        public void SetServer(string server, int port)
        {
            Server = server;

            Port = port;
        }

        /// <summary>
        /// Builds the credential, the connection and its session options in that order, then binds.
        /// Any exception while NTLMFallback is true leads to one recursive retry with the flag
        /// false.
        /// </summary>
        protected override bool DoConnect()
        {
            NetworkCredential credential = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
                {
                    // Username is left whole, so the domain comes from the split or from the
                    // computer's domain.
                    Username.SplitUsername(out string domain, out string user);

                    // With no domain from the split, the computer's own domain name fills the
                    // credential.
                    if (string.IsNullOrWhiteSpace(domain))
                    {
                        using (Domain computerDomain = Domain.GetComputerDomain())
                        {
                            domain = computerDomain.Name;
                        }
                    }

                    credential = new NetworkCredential(user, Password, domain);
                }

                Log.Write("Connecting to LDAP server {0}:{1} as {2}\\{3} (NTLM Fallback: {4}, Writable: {5}, ChaseAllReferrals: {6}, SSL: {7})", LogCat.Debug,
                    string.IsNullOrWhiteSpace(Server) ? "." : Server,
                    Port,
                    credential == null ? "." : string.IsNullOrWhiteSpace(credential.Domain) ? "." : credential.Domain,
                    credential != null ? credential.UserName : string.IsNullOrWhiteSpace(Username) ? "." : Username,
                    NTLMFallback,
                    Writable,
                    ChaseAllReferrals,
                    EnableSSL);

                // A null credential makes the bind use the current process identity; the auth type
                // comes from NTLMFallback at the moment of each attempt.
                Connection = new LdapConnection(new LdapDirectoryIdentifier(Server, Port), credential, NTLMFallback ? AuthType.Negotiate : AuthType.Kerberos);

                if (Writable)
                {
                    // Adds the writeable requirement to the locator flags used to find a server.
                    Connection.SessionOptions.LocatorFlag |= LocatorFlags.WriteableRequired;
                }

                if (ChaseAllReferrals)
                {
                    // Catch exception if referral chasing fails for some reason (for instance SASL AUTH currently not supported, seen when creating child containers under CNs).
                    try
                    {
                        Connection.SessionOptions.ReferralChasing = ReferralChasingOptions.All;
                    }
                    catch (Exception ex)
                    {
                        Log.Write("Failed to enable Referral Chasing for LDAP connection. Error message: " + ex.Message + ". Connection will be attempted without it.", LogCat.Debug);
                    }
                }

                if (EnableSSL)
                {
                    Connection.SessionOptions.SecureSocketLayer = true;

                    Connection.SessionOptions.ProtocolVersion = 3;     // LDAPv3 required for SSL

                    Connection.SessionOptions.VerifyServerCertificate = new VerifyServerCertificateCallback(this.VerifyServerCertificate);
                }
                else
                {
                    // Without SSL, sealing and signing protect the session instead.
                    Connection.SessionOptions.Sealing = true;

                    Connection.SessionOptions.Signing = true;
                }

                // Covers the bind and the requests sent on this connection.
                Connection.Timeout = new TimeSpan(0, ConnectTimeoutMins, 0);

                // This is the first step that contacts the server, so bind failures land in the
                // catch blocks below.
                Connection.Bind();

                return true;
            }
            catch (LdapException lex)
            {
                Log.WriteException("LDAP Connection Exception.", lex);

                if (NTLMFallback)
                {
                    Log.Write("Attempting to failover to NTLM.", LogCat.Activity);

                    // Cleared before the recursive call, so the retry runs with Kerberos and
                    // cannot recurse again; later Connect calls also skip Negotiate.
                    NTLMFallback = false;

                    return DoConnect();
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception connecting to LDAP.", ex);

                if (NTLMFallback)
                {
                    Log.Write("Attempting to failover to NTLM.", LogCat.Activity);

                    // Same one-time retry as for LdapException, for failures of any other type.
                    NTLMFallback = false;

                    return DoConnect();
                }

                return false;
            }
        }

        /// <summary>
        /// Copies the certificate into an X509Certificate2 and returns the result of Verify; false
        /// rejects the SSL connection.
        /// </summary>
        private bool VerifyServerCertificate(LdapConnection ldapConnection, X509Certificate certificate)
        {
            X509Certificate2 cert2 = new X509Certificate2(certificate);

            return cert2.Verify();
        }

        protected override void DoDisconnect()
        {
            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

        /// <summary>
        /// Needs a successful Connect first, since Connection is assigned only in DoConnect.
        /// </summary>
        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            return Connection.SendRequest(request);
        }

        public DirectoryResponse SendRequest(DirectoryRequest request, TimeSpan requestTimeout)
        {
            return Connection.SendRequest(request, requestTimeout);
        }

        /// <summary>
        /// Casts the response, so a request whose response is not a SearchResponse throws
        /// InvalidCastException.
        /// </summary>
        public SearchResponse SendSearchRequest(DirectoryRequest request)
        {
            return (SearchResponse)Connection.SendRequest(request);
        }

        public SearchResponse SendSearchRequest(DirectoryRequest request, TimeSpan requestTimeout)
        {
            return (SearchResponse)Connection.SendRequest(request, requestTimeout);
        }
    }
}
