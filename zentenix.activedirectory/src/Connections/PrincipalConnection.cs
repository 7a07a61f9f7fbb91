/*
 * Opens a PrincipalContext against a domain controller or global catalog for one directory path,
 * using the ports and credentials in DomainQueryConfig. The constructor resolves the server
 * string, fills the connector's port, SSL and credential settings, then calls Connect and throws
 * if it reports failure. DoConnect builds the context from those values, and DoDisconnect disposes
 * it.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace zentenix.activedirectory.Connections
{
    class PrincipalConnection : ActiveDirectoryConnector
    {
        public PrincipalContext Context { get; set; }

        public string ConnectedDomainController { get; private set; }
        public string Path { get; private set; }

        private bool ConnectToGC { get; set; }

        public PrincipalConnection(string domain, string objectDistinguishedName, DomainQueryConfig config, bool connectToGC = false)
        {
            SetDomain(domain, objectDistinguishedName, config, connectToGC);
            Path = objectDistinguishedName;

            if (connectToGC)
            {
                // Port follows the same choice SetDomain made: global catalog ports for GC
                // connections and normal LDAP ports otherwise, each with an SSL variant.
                Port = config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort;
            }
            else
            {
                Port = config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort;
            }

            EnableSSL = config.LDAPSSLEnabled;
            Username = config.Username;
            Password = config.Password;
            Writable = false;
            ConnectToGC = connectToGC;

            if (!Connect())
            {
                throw new OperationCanceledException("Failed to connect to Active Directory.");
            }
        }

        private void SetDomain(string domain, string objectDistinguishedName, DomainQueryConfig config, bool connectToGC)
        {
            if (connectToGC)
            {
                // A GC connection ignores the domain and DN arguments. It targets the root domain
                // name plus the chosen GC port, joined by a colon.
                ConnectedDomainController = DomainHelper.GetRootDomainName();
                ConnectedDomainController += ":" + (config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort).ToString();
            }
            else
            {
                // The DN is used to derive a domain only when no domain name was given. The result
                // is again the name, a colon and the port.
                if (string.IsNullOrWhiteSpace(domain) && !string.IsNullOrWhiteSpace(objectDistinguishedName))
                {
                    domain = DomainHelper.DistinguishedNameToDomainName(objectDistinguishedName);
                }

                ConnectedDomainController = string.Format("{0}:{1}", domain, config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort);
            }
        }

        protected override bool DoConnect()
        {
            string username = null;
            string password = null;
            // Credentials are passed only when both are non-blank. Otherwise both stay null and
            // PrincipalContext uses the current process identity.
            if (!string.IsNullOrWhiteSpace(Username) && !string.IsNullOrWhiteSpace(Password))
            {
                username = Username;
                password = Password;
            }

            ContextOptions options = ContextOptions.Negotiate | ContextOptions.Signing | ContextOptions.Sealing;
            if (EnableSSL)
            {
                // With SSL, SecureSocketLayer replaces signing and sealing in the options.
                options = ContextOptions.Negotiate | ContextOptions.SecureSocketLayer;
            }

            Context = new PrincipalContext(ContextType.Domain, ConnectedDomainController, Path, options, username, password);


            if (Context == null)
            {
                return false;
            }

            return true;
        }

        protected override void DoDisconnect()
        {
            // Clearing Context after disposal makes a second disconnect do nothing.
            if (Context != null)
            {
                Context.Dispose();
                Context = null;
            }
        }
    }
}
