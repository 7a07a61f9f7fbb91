using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using zentenix.log;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.ComponentModel;
using zentenix.activedirectory.Connections;
using zentenix.activedirectory.LDAP;
using zentenix.activedirectory.Containers;

namespace zentenix.activedirectory
{
    /// <summary>
    /// Static methods that act on domains in Active Directory.
    /// Do not use to enumerate domains - use DomainInfo.GetDomains().
    /// </summary>
    public static class DomainHelper
    {
        /// <summary>For consistency.  This matches earlier versions of uac-admin.</summary>
        public const AuthenticationTypes DEFAULT_DE_AUTHENTICATION = AuthenticationTypes.Sealing | AuthenticationTypes.Secure | AuthenticationTypes.Signing;

        /// <summary>For consistency.  This matches earlier versions of uac-admin.</summary>
        public const AuthenticationTypes DEFAULT_DE_AUTHENTICATION_SSL = AuthenticationTypes.Encryption | AuthenticationTypes.Secure;


        /// <summary>
        /// DsGetRdnW reads one relative distinguished name from the front of the buffer. It moves
        /// ppDN and pcDN past that RDN and returns the key and value as pointer-and-length spans
        /// inside the same buffer, so nothing it returns is separately allocated.
        /// </summary>
        [DllImport("ntdsapi.dll", CharSet = CharSet.Unicode)]
        private static extern int DsGetRdnW(ref IntPtr ppDN, ref int pcDN, out IntPtr ppKey, out int pcKey, out IntPtr ppVal, out int pcVal);

        /// <summary>
        /// This is the Win32 success code returned by DsGetRdnW.
        /// </summary>
        private const int ERROR_SUCCESS = 0;

        /// <summary>
        /// This is null when the site could not be determined.
        /// </summary>
        private static readonly string ServerSite;

        /// <summary>
        /// Static constructor.  Gets the current computer's Active Directory site.
        /// </summary>
        static DomainHelper()
        {
            // Every failure leaves ServerSite null rather than letting the static constructor
            // throw. If the static constructor threw, it would make every member of this class
            // unusable with a TypeInitializationException.
            try
            {
                //get this computer's details
                ServerSite = ActiveDirectorySite.GetComputerSite().Name;
                // A blank site name is normalised to null, so null is the only "no site" value.
                if (string.IsNullOrWhiteSpace(ServerSite))
                    ServerSite = null;
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                ServerSite = null;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting server's site information.", ex);
                ServerSite = null;
            }
        }

        /// <summary>
        /// Converts the NetBIOS name of domain to the shortened (standard) domain name.
        /// </summary>
        public static bool UnshortenDomain(string domain, out string unshortenedDomain, bool includeOtherForests, DomainQueryConfig config)
        {
            // The output starts as the input, so a failed lookup on the cross-forest path still
            // returns the name that was passed in.
            unshortenedDomain = domain;

            //don't search other forests
            if (!includeOtherForests)
            {
                unshortenedDomain = DomainInfo.GetDNSNameFromNetBIOSName(domain, config);
                // This path only succeeds if the name resolves within the cached domain data.
                // Other forests are never contacted here.
                return (!string.IsNullOrWhiteSpace(unshortenedDomain));
            }

            //try the fast option - we have already connected
            using (DirectoryEntryConnector connection = new DirectoryEntryConnector(domain, config, false, false, true))
            {
                // Connecting to the name directly is tried first. Its failure is swallowed so the
                // slower scan of cached domains below can still run.
                if (connection.Connected)
                {
                    try
                    {
                        unshortenedDomain = DistinguishedNameToDomainName(connection.Entry.Properties.ReadString("distinguishedName"));
                        return true;
                    }
                    catch (Exception) { }
                }
            }

            //get the cached domains
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(config, includeOtherForests);
            // With no cached domains there is nothing to match, and unshortenedDomain keeps the
            // input value.
            if (domains == null || domains.Count == 0)
                return false;

            //match the netbios name to the search string
            foreach (DomainInfo d in domains)
            {
                // A failure on one domain is logged and the scan moves on, so one unreachable
                // domain does not stop the match for the others.
                try
                {
                    string netbiosName = GetNetbiosDomainName(d.Name, config);
                    if (string.IsNullOrWhiteSpace(netbiosName))
                    {
                        Log.Write("Failed to get DNS name for domain {0}.", LogCat.Error, d);
                        continue;
                    }

                    // NetBIOS names are compared case-insensitively. The first domain that matches
                    // wins.
                    if (string.Compare(netbiosName, domain, true) == 0)
                    {
                        unshortenedDomain = d.Name;
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Failed to get NetBIOS name for domain {0}.", ex, d);
                }
            }
            return false;
        }

        /// <summary>
        /// Gets the default naming context from RootDSE.
        /// </summary>
        public static string GetDefaultNamingContext(DomainQueryConfig config)
        {
            try
            {
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector("RootDSE", config, false, false, true))
                {
                    return connection.Entry.Properties.ReadString("defaultNamingContext");
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting Default Naming Context.", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the NetBIOS name of the domain.
        /// </summary>
        /// <param name="dnsDomainName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string GetNetbiosDomainName(string dnsDomainName, DomainQueryConfig config)
        {
            try
            {
                //connect to rootDSE
                string configContext = null;
                // The Partitions container lives under the configuration naming context read from
                // RootDSE. When that value is blank there is nowhere to search.
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector("RootDSE", config, false, false, true))
                {
                    configContext = connection.Entry.Properties.ReadString("configurationNamingContext");
                }

                if (string.IsNullOrWhiteSpace(configContext))
                    return null;

                //connect to the partitions directory entry
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector($"cn=Partitions,{configContext}", config, false, false, true))
                {
                    //search for the cross reference
                    using (DirectorySearcher searcher = new DirectorySearcher(connection.Entry))
                    {
                        // Cross-reference objects are direct children of Partitions, so a
                        // one-level search is enough.
                        searcher.SearchScope = SearchScope.OneLevel;
                        searcher.PropertiesToLoad.Add("netbiosname");
                        // The DNS name is escaped before it goes into the filter, and null is
                        // treated as empty. The netBIOSName=* clause excludes cross-references
                        // that have no NetBIOS name.
                        searcher.Filter = $"(&(objectcategory=Crossref)(dnsRoot={ValidateLDAPSearchFilter(dnsDomainName ?? string.Empty)})(netBIOSName=*))";

                        SearchResult res = searcher.FindOne();
                        if (res != null)
                            return res.Properties.ReadString("netbiosname");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting the netbios name of domain {0}.", ex, dnsDomainName);
            }
            return null;
        }

        /// <summary>
        /// Gets the default domain name.  This can either be the current forest's root domain (if using DomainPreferenceOrder.Forest), or the current computer's (or user's) domain (if using DomainPreferenceOrder.ComputerDomain).
        /// </summary>
        public static string GetDefaultDomainName(DomainContainer.MultipleDomainPreferenceOrder domainOrder)
        {
            Domain domain = null;
            try
            {
                // Any enum value not listed leaves domain null. domain.Name then throws, and the
                // catch turns that into a null return.
                switch (domainOrder)
                {
                    case DomainContainer.MultipleDomainPreferenceOrder.Default:
                        domain = Forest.GetCurrentForest().RootDomain;
                        break;

                    case DomainContainer.MultipleDomainPreferenceOrder.ComputerDomain:
                    case DomainContainer.MultipleDomainPreferenceOrder.LogonDomain:
                        domain = Domain.GetComputerDomain();
                        break;
                }

                return domain.Name;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting default domain.", ex);
                return null;
            }
            finally
            {
                // Domain objects hold directory connections, so they are disposed on both the
                // success and the failure path.
                if (domain != null)
                    domain.Dispose();
            }
        }

        /// <summary>
        /// Gets the distinguished name of a domain by it's UPN format (i.e. fqdn) name (dc=sub,dc=example,dc=com).
        /// </summary>
        /// <param name="domainName">Domain's UPN format name eg. sub.example.com.</param>
        /// <param name="config">DomainQueryConfig object.</param>
        /// <returns>Domain dn.</returns>
        public static string GetDomainDistinguishedName(string domainName, DomainQueryConfig config)
        {
            Log.Write("GetDomainDistinguishedName({0})", LogCat.Trace, domainName);

            //measure the performance to see how long this lookup take (this isn't cached)
            System.Diagnostics.Stopwatch stopwatch = null;
            if (config.MeasurePerformance)
            {
                stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
            }

            //get the cached domains
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(config, config.EnableMultiForestAuthentication);
            foreach (DomainInfo d in domains)
            {
                // Domain names are compared case-insensitively against the cached list, which is
                // not refreshed here.
                if (string.Compare(d.Name, domainName, true) == 0)
                {
                    if (config.MeasurePerformance && stopwatch != null)
                    {
                        stopwatch.Stop();
                        Log.Write("Found matching domain {0} => {1}, operation took {2}ms.", LogCat.Trace, domainName, d.DistinguishedName, stopwatch.ElapsedMilliseconds);
                    }

                    return d.DistinguishedName;
                }
            }
            Log.Write("Failed to get the distinguished name of domain {0}. Not Found.", LogCat.Error, domainName);
            return null;
        }

        /// <summary>
        /// Looks up the name of a domain from it's dn (dc=sub,dc=example,dc=com).
        /// </summary>
        /// <param name="distinguishedName">DN of the domain.</param>
        /// <param name="config">DomainQueryConfig object.</param>
        /// <returns>Returns the name of a a domain by it's dn (dc=sub,dc=example,dc=com).</returns>
        public static string GetDomainName(string distinguishedName, DomainQueryConfig config)
        {
            Log.Write("GetDomainName({0})", LogCat.Trace, distinguishedName);

            //measure the performance to see how long this lookup take (this isn't cached)
            System.Diagnostics.Stopwatch stopwatch = null;
            if (config.MeasurePerformance)
            {
                stopwatch = new System.Diagnostics.Stopwatch();
                stopwatch.Start();
            }

            //clean the incoming dn to the root DN
            distinguishedName = GetRootDistinguishedName(distinguishedName);

            //get the cached domains
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(config, config.EnableMultiForestAuthentication);
            foreach (DomainInfo d in domains)
            {
                // Distinguished names are compared case-insensitively as whole strings.
                if (string.Compare(d.DistinguishedName, distinguishedName, true) == 0)
                {
                    if (config.MeasurePerformance && stopwatch != null)
                    {
                        stopwatch.Stop();
                        Log.Write("Found matching domain {0} => {1}, operation took {2}ms.", LogCat.Trace, distinguishedName, d.Name, stopwatch.ElapsedMilliseconds);
                    }

                    return d.Name;
                }
            }
            Log.Write("Failed to get the name of domain {0}. Not Found.", LogCat.Error, distinguishedName);
            return null;
        }

        /// <summary>
        /// Gets the root distinguished name part from a full path distinguished name.
        /// Eg. CN=blah,OU=blah,DC=domain,DC=com.
        /// </summary>
        /// <param name="distinguishedName">DN to find the parent of.</param>
        /// <returns>Root DN.</returns>
        public static string GetRootDistinguishedName(string distinguishedName)
        {
            // Empty or whitespace-only input also throws ArgumentNullException, not only null.
            if (string.IsNullOrWhiteSpace(distinguishedName)) { throw new ArgumentNullException("distinguishedName"); }

            // The protocol prefix is stripped first so that it never becomes part of the returned
            // DN.
            if (distinguishedName.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                distinguishedName = distinguishedName.Substring(7);
            else if (distinguishedName.StartsWith("GC://", StringComparison.OrdinalIgnoreCase))
                distinguishedName = distinguishedName.Substring(5);

            int pos = distinguishedName.IndexOf("dc=", StringComparison.OrdinalIgnoreCase);
            if (pos < 0) { throw new InvalidCastException("Invalid Distinguished Name: {0}" + distinguishedName); }
            return distinguishedName.Substring(pos);
        }

        /// <summary>
        /// Gets the FQDN part from a full path distinguished name.
        /// Eg. CN=blah,OU=blah,DC=domain,DC=com becomes domain.com.
        /// </summary>
        /// <param name="distinguishedName">DN to find the FQDN of.</param>
        /// <returns>FQDN.</returns>
        public static string GetRootServerName(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName)) { throw new ArgumentNullException("distinguishedName"); }
            string rootServer = GetRootDistinguishedName(distinguishedName);
            // The string is lower-cased first so that ",dc=" matches regardless of case. For
            // example, "DC=Domain,DC=Com" becomes "dc=domain.com" and then "domain.com".
            rootServer = rootServer.ToLowerInvariant().Replace(",dc=", ".");
            if (rootServer.StartsWith("dc=", StringComparison.OrdinalIgnoreCase))
                rootServer = rootServer.Substring(3);
            return rootServer;
        }

        /// <summary>
        /// Gets the parent's distinguished name.
        /// </summary>
        /// <param name="distinguishedName">DN to find the parent of.</param>
        /// <returns>Parent's DN.</returns>
        public static string GetParentDistinguishedName(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName)) { throw new ArgumentNullException("distinguishedName"); }

            // Escape characters are kept so that the parent DN can be reused as a path without
            // re-escaping.
            LdapPath path = new LdapPath(distinguishedName, LdapParseFlag.MaintainEscapeCharacters);
            // LdapPath leaves Path null when parsing fails. That case is reported as
            // InvalidCastException, the same as the other DN helpers.
            if (path.Path == null) { throw new InvalidCastException("Invalid Distinguished Name: " + distinguishedName); }

            return path.Path.GetParent().ToString(false);
        }

        /// <summary>
        /// Retreives the name of the first item from a full path distinguished name.
        /// Eg. cn=Username,ou=blah,dc=domain,dc=com.
        /// </summary>
        /// <param name="distinguishedName">The full distinguished name to retreive the name section of.</param>
        /// <returns></returns>
        public static string GetNameFromDistinguishedName(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName)) { throw new ArgumentNullException("distinguishedName"); }

            LdapPath path = new LdapPath(distinguishedName, LdapParseFlag.None);
            if (path.Path == null || path.Path.Count == 0) { throw new InvalidCastException("Invalid Distinguished Name: " + distinguishedName); }

            // The first component is the leftmost RDN, the object's own name. Its value is
            // returned without the key.
            return path.Path[0].Name;
        }

        /// <summary>
        /// Gets the domain name of the root domain of this server's forest.
        /// </summary>
        /// <returns>String domain name.</returns>
        public static string GetRootDomainName()
        {
            Forest forest = Forest.GetCurrentForest();
            return forest.RootDomain.Name;
        }

        /// <summary>
        /// Gets the distinguished name of the root domain of this server's forest.
        /// </summary>
        /// <returns>String domain name.</returns>
        public static string GetRootDomainDistinguishedName(DomainQueryConfig config, bool includeTrustedForests = false)
        {
            try
            {
                //get the cached domains
                IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(config, includeTrustedForests);
                if (domains == null || domains.Count == 0)
                {
                    Log.Write("Failed to find root domain: no cached domains found.", LogCat.Diagnostic);
                    return null;
                }

                //get the IsRoot
                foreach (DomainInfo domain in domains)
                {
                    // The first cached domain flagged as root is returned. The fallback below is
                    // used only when no cached domain carries that flag.
                    if (domain.IsRoot)
                    {
                        return domain.DistinguishedName;
                    }
                }

                //make sure we dispose our domain objects if we need to use them to get access to domain controllers
                Domain parentDomain = null;

                //we are unable to find a root domain, this is because the root domain is likely disabled in our config - find the preferred root instead
                try
                {
                    // Which domain to fall back to depends on the configured preference order. The
                    // inner finally disposes whichever Domain was obtained, even when the connect
                    // or the read throws.
                    switch (config.DomainOrder)
                    {
                        case DomainContainer.MultipleDomainPreferenceOrder.Default:
                            parentDomain = Forest.GetCurrentForest().RootDomain;
                            Log.Write("No root domain found or it is disabled. Using the current forest's root domain.", LogCat.Error);
                            break;

                        case DomainContainer.MultipleDomainPreferenceOrder.ComputerDomain:
                        case DomainContainer.MultipleDomainPreferenceOrder.LogonDomain:
                            parentDomain = Domain.GetComputerDomain();
                            Log.Write("No root domain found or it is disabled. Using the current computer's domain.", LogCat.Error);
                            break;
                    }

                    //get the distinguishedName and parse it to a domain path
                    using (DirectoryEntryConnector connection = new DirectoryEntryConnector(parentDomain.Name, config, false, false, true))
                    {
                        return connection.Entry.Properties.ReadString("distinguishedName");
                    }
                }
                finally
                {
                    if (parentDomain != null)
                    {
                        parentDomain.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception getting root domain's distinguished name.", ex);
                return null;
            }
        }

        /// <summary>
        /// Gets the distinguished name of the preferred top level domain.
        /// </summary>
        /// <returns>String domain name.</returns>
        public static string GetPreferredTopLevelDomainDistinguishedName(DomainQueryConfig config)
        {
            try
            {
                Domain domain = null;

                //find the preferred root instead
                switch (config.DomainOrder)
                {
                    case DomainContainer.MultipleDomainPreferenceOrder.Default:
                        domain = Forest.GetCurrentForest().RootDomain;
                        Log.Write("No root domain found or it is disabled. Using the current forest's root domain.", LogCat.Error);
                        break;

                    case DomainContainer.MultipleDomainPreferenceOrder.ComputerDomain:
                    case DomainContainer.MultipleDomainPreferenceOrder.LogonDomain:
                        domain = Domain.GetComputerDomain();
                        Log.Write("No root domain found or it is disabled. Using the current computer's domain.", LogCat.Error);
                        break;
                }

                //get the distinguishedName and parse it to a domain path
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector(domain.Name, config, false, false, true))
                {
                    return connection.Entry.Properties.ReadString("distinguishedName");
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception getting preferred root domain's distinguished name.", ex);
                return null;
            }
        }

        /// <summary>
        /// Escapes a distinguished name for use in an LDAP query by character code.
        /// Copied from System.DirectoryEntry assembly which may not be available on Windows 10 clients without RSAT installed.
        /// </summary>
        /// <param name="distinguishedName">DN to escape.</param>
        /// <returns></returns>
        [Obsolete("Replaced by LdapPath")]
        public static string EscapeDistinguishedName(string distinguishedName)
        {
            if (string.IsNullOrWhiteSpace(distinguishedName)) { return distinguishedName; }

            LdapPath path = new LdapPath(distinguishedName, LdapParseFlag.None);
            // When the input cannot be parsed into components, it is returned unchanged.
            if (path.Path == null || path.Path.Count == 0) { return distinguishedName; }

            return path.ToString(
                                    LdapFormatOptions.Protocol |
                                    LdapFormatOptions.Domain |
                                    LdapFormatOptions.Port |
                                    LdapFormatOptions.DistinguishedName | LdapFormatOptions.OnlyParsedValues, true
                                 );
        }

        /// <summary>
        /// Escapes a distinguished name string for use in an LDAP query by character code.
        /// Copied from System.DirectoryEntry assembly which may not be available on Windows 10 clients without RSAT installed.
        /// </summary>
        /// <param name="name">DN to escape.</param>
        /// <returns></returns>
        [Obsolete("Moved to LdapPathItem")]
        public static string EscapeDistinguishedNameString(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) { return name; }

            StringBuilder builder = new StringBuilder(name);
            // Backslash is replaced first here too. This keeps the "\xx" sequences produced by the
            // later replacements from being escaped a second time.
            string escaped = builder.Replace("\\", "\\5C").Replace(",", "\\2C").Replace("#", "\\23")
                                    .Replace("+", "\\2B").Replace("<", "\\3C").Replace(">", "\\3E")
                                    .Replace("=", "\\3D").Replace(";", "\\3B").Replace("\"", "\\22")
                                    .Replace("/", "\\2F").ToString();

            // A leading or trailing space is only significant in a DN value when escaped. Only the
            // first and last characters are changed, so " a b " becomes "\20a b\20".
            if (escaped.StartsWith(" ")) { escaped = "\\20" + escaped.Substring(1); }
            if (escaped.EndsWith(" ")) { escaped = escaped.Substring(0, escaped.Length - 1) + "\\20"; }

            return escaped;
        }

        /// <summary>
        /// This is a wrapper for splitting the distinguished name and doing a keyvalue pair with generic return data.  Retained for backwards compatability.
        /// </summary>
        /// <param name="distinguishedName">The full DN that we will parse through and retreive the key/values for.</param>
        /// <returns>Returns a list of KeyValuePairs containing the DN's Keys (CN, DC, OU, etc) and the respective names/values for these properties.</returns>
        public static IEnumerable<KeyValuePair<string, string>> SplitDistinguishedName(string distinguishedName)
        {
            // Empty or whitespace input returns an empty list, not null. Null is returned only
            // when the native split fails.
            if (string.IsNullOrWhiteSpace(distinguishedName)) { return new List<KeyValuePair<string, string>>(); }

            //if this is a domain
            if (distinguishedName.IndexOf("dc=", StringComparison.OrdinalIgnoreCase) < 0)
            {
                string[] name = distinguishedName.Split('.');
                if (name.Length == 0) { return new List<KeyValuePair<string, string>>(); }
                if (name.Length == 1) { return new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("dc", name[0]) }; }

                List<KeyValuePair<string, string>> results = new List<KeyValuePair<string, string>>();
                foreach (string n in name)
                {
                    results.Add(new KeyValuePair<string, string>("dc", n));
                }
                return results;
            }

            List<KeyValuePair<string, string>> names = new List<KeyValuePair<string, string>>();

            // The native call walks a pointer through the string, so it needs a stable unmanaged
            // copy. That copy is released in the finally block on every path, including the throw.
            IntPtr pDistinguishedName = Marshal.StringToHGlobalUni(distinguishedName);

            try
            {
                //create contants for the split procedure
                IntPtr curDN = pDistinguishedName;
                // This is a count of UTF-16 characters, not bytes, which is the unit pcDN expects.
                int cchDN = distinguishedName.Length;

                do
                {
                    int dnResult = DsGetRdnW(ref curDN, ref cchDN, out IntPtr ppKey, out int pcKey, out IntPtr ppVal, out int pcVal);
                    if (dnResult == ERROR_SUCCESS)
                    {
                        //return the key
                        string key;
                        // Lengths are split three ways so that a negative length gives null, zero
                        // gives an empty string, and only a positive length is read from the
                        // buffer.
                        if (pcKey < 0)
                            key = null;
                        else if (pcKey == 0)
                            key = string.Empty;
                        else
                            key = Marshal.PtrToStringUni(ppKey, pcKey);

                        //return the value
                        string value;
                        if (pcVal < 0)
                            value = null;
                        else if (pcVal == 0)
                            value = string.Empty;
                        else
                            value = Marshal.PtrToStringUni(ppVal, pcVal);


                        //add to list as a keyvaluepair
                        names.Add(new KeyValuePair<string, string>(key, value));

                        //prepare for next loop
                        curDN = new IntPtr(curDN.ToInt64() + 2);
                        // After DsGetRdnW the pointer rests on the separator that follows the RDN.
                        // Stepping 2 bytes (one UTF-16 char) and decrementing the count skips that
                        // separator, keeping pointer and remaining length in step. The loop ends
                        // when no characters remain.
                        cchDN--;

                    }
                    else
                    {
                        //throw the win32 error
                        throw new Win32Exception(dnResult);
                    }

                } while (cchDN > 0);

                //return the list
                return names;
            }
            catch (COMException ex)
            {
                Log.WriteException("COM Exception splitting the distinguished name {0}.", ex, distinguishedName);
                return null;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception splitting the distinguished name {0}.", ex, distinguishedName);
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(pDistinguishedName);
            }
        }

        /// <summary>
        /// Converts a distinguished name into a DNS name.
        /// </summary>
        /// <param name="dn"></param>
        /// <param name="ignoreCommonNames"></param>
        /// <returns></returns>
        public static string DistinguishedNameToPath(string dn, bool ignoreCommonNames = false)
        {
            if (dn.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
                dn = dn.Substring(7);

            IEnumerable<KeyValuePair<string, string>> split = SplitDistinguishedName(dn);

            string dns = "";
            string com = "";

            foreach (KeyValuePair<string, string> pair in split)
            {

                //domain part goes in the first half
                if (string.Compare(pair.Key, "DC", true) == 0)
                {
                    if (dns != "")
                        dns = dns + ".";

                    dns = dns + pair.Value;
                }
                else if (string.Compare(pair.Key, "CN", true) == 0 && ignoreCommonNames)
                {
                    //skip this one, we're in flat file mode
                    continue;
                }
                else
                //common names go in the second half
                {
                    if (com != "")
                    {
                        // Non-DC values are prepended, so their order is reversed from the DN. For
                        // example, "CN=a,OU=b,DC=x,DC=com" gives "x.com/b/a".
                        com = "/" + com;
                    }

                    com = pair.Value + com;
                }
            }


            if (!string.IsNullOrWhiteSpace(dns))
            {
                // DC parts are joined with dots and placed in front of the path. When there are no
                // DC parts, only the slash-joined names are returned.
                if (string.IsNullOrWhiteSpace(com))
                    com = dns;
                else
                    com = dns + "/" + com;
            }

            return com;
        }

        /// <summary>
        /// Converts a GUID into an escaped LDAP query string.
        /// </summary>
        /// <param name="strGuid">The GUID.</param>
        /// <returns></returns>
        public static string GuidToLDAPQueryGuid(string strGuid)
        {
            strGuid = strGuid.SanitizeGUID();
            Guid guid = new Guid(strGuid);
            byte[] arrGuid = guid.ToByteArray();

            string queryString = "";
            foreach (byte b in arrGuid)
            {
                // Each of the 16 bytes from ToByteArray is written as "\xx" in lowercase hex,
                // giving a 48-character string. The bytes follow ToByteArray order, not the order
                // of the textual GUID.
                queryString += "\\" + b.ToString("x2");
            }

            return queryString;
        }

        /// <summary>
        /// Converts a distined name to it's abbreviated version i.e. (dc=sub,dc=example,dc=com) to sub.example.com.
        /// </summary>
        /// <param name="dn">Distinguished name.</param>
        /// <returns>Shortened version.</returns>
        public static string DistinguishedNameToDomainName(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
                return null;

            // Each match includes the "DC=" prefix, which Substring(3) removes. For example,
            // "CN=x,OU=y,DC=sub,DC=example,DC=com" gives "sub.example.com". Any non-DC components
            // are ignored. Null is returned when there is no DC component.
            MatchCollection matches = Regex.Matches(dn, "(?i)DC=([a-zA-Z0-9_.-]{1,})?\\b");
            if (matches == null || matches.Count == 0)
                return null;

            return string.Join(".", matches.Cast<Match>().Select(m => m.Value.Substring(3)));
        }

        /// <summary>
        /// Converts a distined name to a shorted name of the first common name/unique id value i.e. (cn=example,ou=users,dc=sub,dc=example,dc=com) to 'example'.
        /// </summary>
        /// <param name="dn">Distinguished name.</param>
        /// <returns>Shortened first value that is returned.</returns>
        public static string DistinguishedNameToCommonName(string dn)
        {
            if (string.IsNullOrWhiteSpace(dn))
                return null;

            // Only the first matching component is returned. For example,
            // "cn=example,ou=users,dc=sub,dc=com" gives "example".
            MatchCollection matches = Regex.Matches(dn, "(?i)(CN=|UID=)([a-zA-Z0-9_.-]{1,})?\\b");
            if (matches == null || matches.Count == 0)
                return null;

            return matches.Cast<Match>().Select(m => m.Value.Substring(m.Groups[1].Length)).FirstOrDefault();
        }

        /// <summary>
        /// A Guid.Empty field means that attribute was not found. Success is set as described in
        /// each method that fills this struct.
        /// </summary>
        public struct LAPSSchemaGuidResult
        {
            public bool Success;
            public Guid AdmPwd;
            public Guid AdmPwdExpirationTime;
            public Guid MSLAPSPassword;
            public Guid MSLAPSEncryptedPassword;
            public Guid MSLAPSPasswordExpirationTime;
        }

        /// <summary>
        /// Gets the schemaIDGUID GUIDs for the LAPS properties (ms-Mcs-AdmPwd, ms-Mcs-AdmPwdExpirationTime, etc)
        /// from the current AD schema.  This allows us to setup appropriate ACE's.
        /// </summary>
        /// <returns>LAPS schema guids.</returns>
        public static LAPSSchemaGuidResult GetLAPSSchemaGuids(string username, string password)
        {
            LAPSSchemaGuidResult result = new LAPSSchemaGuidResult()
            {
                Success = false,
                AdmPwd = Guid.Empty,
                AdmPwdExpirationTime = Guid.Empty,
                MSLAPSPassword = Guid.Empty,
                MSLAPSEncryptedPassword = Guid.Empty,
                MSLAPSPasswordExpirationTime = Guid.Empty
            };

            // Without a domain controller the default result is returned: Success false and all
            // GUIDs empty.
            string server = DomainControllerCache.GetDomainController(false, false);
            if (server == null)
            {
                Log.Write("Unable to locate a domain controller to query.", LogCat.Error);
                return result;
            }

            try
            {
                DirectoryContext context;
                // If either credential is blank, the context uses the caller's own identity.
                if ((string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)))
                {
                    context = new DirectoryContext(DirectoryContextType.DirectoryServer, server);
                }
                else
                {
                    context = new DirectoryContext(DirectoryContextType.DirectoryServer, server, username, password);
                }

                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetSchema(context))
                {
                    try
                    {
                        // Every direct child of the schema container is scanned. Names are
                        // compared case-insensitively, including the "CN=" prefix.
                        foreach (DirectoryEntry child in schema.GetDirectoryEntry().Children)
                        {
                            if (string.Compare(child.Name, "CN=ms-Mcs-AdmPwd", true) == 0)
                                result.AdmPwd = new Guid(child.Properties.ReadGUID("schemaIDGUID"));

                            else if (string.Compare(child.Name, "CN=ms-Mcs-AdmPwdExpirationTime", true) == 0)
                                result.AdmPwdExpirationTime = new Guid(child.Properties.ReadGUID("schemaIDGUID"));

                            else if (string.Compare(child.Name, "CN=ms-LAPS-Password", true) == 0)
                                result.MSLAPSPassword = new Guid(child.Properties.ReadGUID("schemaIDGUID"));

                            else if (string.Compare(child.Name, "CN=ms-LAPS-EncryptedPassword", true) == 0)
                                result.MSLAPSEncryptedPassword = new Guid(child.Properties.ReadGUID("schemaIDGUID"));

                            else if (string.Compare(child.Name, "CN=ms-LAPS-PasswordExpirationTime", true) == 0)
                                result.MSLAPSPasswordExpirationTime = new Guid(child.Properties.ReadGUID("schemaIDGUID"));
                        }

                        // On this path Success means only that the scan completed. Attributes that
                        // were absent remain Guid.Empty.
                        result.Success = true;
                        return result;
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'ms-Mcs-AdmPwd', 'ms-Mcs-AdmPwdExpirationTime', etc could not be located in your AD schema.", LogCat.Error);
                        // The default struct has Success false and every GUID empty.
                        return new LAPSSchemaGuidResult() { };
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'ms-Mcs-AdmPwd', 'ms-Mcs-AdmPwdExpirationTime', etc from your AD schema.", ex);
                        return new LAPSSchemaGuidResult() { };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting LAPS properties from Active Directory.", ex);
                return new LAPSSchemaGuidResult() { };
            }
        }

        /// <summary>
        /// Gets the schemaIDGUID GUIDs for the LAPS properties (ms-Mcs-AdmPwd, ms-Mcs-AdmPwdExpirationTime, etc)
        /// from the current AD schema.  This allows us to setup appropriate ACE's.
        /// </summary>
        /// <returns>LAPS schema guids.</returns>
        public static LAPSSchemaGuidResult GetCurrentLAPSSchemaGuids()
        {

            LAPSSchemaGuidResult result = new LAPSSchemaGuidResult()
            {
                Success = false,
                AdmPwd = Guid.Empty,
                AdmPwdExpirationTime = Guid.Empty,
                MSLAPSPassword = Guid.Empty,
                MSLAPSEncryptedPassword = Guid.Empty,
                MSLAPSPasswordExpirationTime = Guid.Empty
            };

            try
            {
                using (ActiveDirectorySchema schema = ActiveDirectorySchema.GetCurrentSchema())
                {
                    //LAPS
                    try
                    {
                        // Each attribute is looked up separately, so a missing legacy attribute
                        // does not stop the lookup of the newer ones.
                        using (ActiveDirectorySchemaProperty admPwd = schema.FindProperty("ms-Mcs-AdmPwd"))
                        {
                            result.AdmPwd = admPwd.SchemaGuid;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'ms-Mcs-AdmPwd' could not be located in your current AD schema.", LogCat.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'ms-Mcs-AdmPwd' from your current AD schema.", ex);
                    }

                    //LAPS
                    try
                    {
                        using (ActiveDirectorySchemaProperty admPwd2 = schema.FindProperty("ms-Mcs-AdmPwdExpirationTime"))
                        {
                            result.AdmPwdExpirationTime = admPwd2.SchemaGuid;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'ms-Mcs-AdmPwdExpirationTime' could not be located in your current AD schema.", LogCat.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'ms-Mcs-AdmPwdExpirationTime' from your current AD schema.", ex);
                    }


                    //MS LAPS

                    try
                    {
                        using (ActiveDirectorySchemaProperty admPwd = schema.FindProperty("msLAPS-Password"))
                        {
                            result.MSLAPSPassword = admPwd.SchemaGuid;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'msLAPS-Password' could not be located in your current AD schema.", LogCat.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'msLAPS-Password' from your current AD schema.", ex);
                    }


                    try
                    {
                        using (ActiveDirectorySchemaProperty admPwd2 = schema.FindProperty("msLAPS-EncryptedPassword"))
                        {
                            result.MSLAPSEncryptedPassword = admPwd2.SchemaGuid;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'msLAPS-EncryptedPassword' could not be located in your current AD schema.", LogCat.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'msLAPS-EncryptedPassword' from your current AD schema.", ex);
                    }


                    try
                    {
                        using (ActiveDirectorySchemaProperty admPwd2 = schema.FindProperty("msLAPS-PasswordExpirationTime"))
                        {
                            result.MSLAPSPasswordExpirationTime = admPwd2.SchemaGuid;
                        }
                    }
                    catch (ActiveDirectoryObjectNotFoundException)
                    {
                        Log.Write("The LAPS property 'msLAPS-PasswordExpirationTime' could not be located in your current AD schema.", LogCat.Error);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception attempting to read the LAPS property 'msLAPS-PasswordExpirationTime' from your current AD schema.", ex);
                    }

                    //if lapt
                    if (result.AdmPwd != Guid.Empty && result.AdmPwdExpirationTime != Guid.Empty)
                    {
                        result.Success = true;
                    }

                    //if mslapt
                    if (result.MSLAPSPassword != Guid.Empty && result.MSLAPSEncryptedPassword != Guid.Empty && result.MSLAPSPasswordExpirationTime != Guid.Empty)
                    {
                        result.Success = true;
                    }

                    return result;
                }
            }
            catch (Exception ex)
            {
                // On this outer failure, the GUIDs already found are discarded and the empty
                // default is returned.
                Log.WriteDebugException("Exception getting LAPS properties from current Active Directory schema.", ex);
                return new LAPSSchemaGuidResult() { };
            }
        }

        /// <summary>
        /// Retreives the name, GUID and class name of the object with the given distinguished name.
        /// </summary>
        /// <param name="config">Domain in which to search for a computer</param>
        /// <param name="distinguishedName">DN of the object to return the details about.</param>
        /// <param name="name">The objects name.</param>
        /// <param name="guid">The objects GUID.</param>
        /// <param name="className">The objects class name.</param>
        /// <returns>Returns true if the object was found.</returns>
        public static bool GetObjectDetailsByDN(string distinguishedName, DomainQueryConfig config, out string name, out string guid, out string className)
        {
            name = null;
            guid = null;
            className = null;

            try
            {
                // Connection and lookup errors are logged and return false rather than
                // propagating.
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector(distinguishedName, config, false, false, true))
                {
                    // A missing entry returns false, and the out values stay null.
                    if (connection.Entry == null)
                        return false;

                    name = connection.Entry.Name;
                    // The GUID is returned in its standard string form.
                    guid = connection.Entry.Guid.ToString();
                    className = connection.Entry.SchemaClassName;
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting object details by distinguished name.", ex);
                return false;
            }
        }

        /// <summary>
        /// Validates an LDAP string for it's ability to break filter queries.
        /// </summary>
        /// <param name="ldapString">The LDAP filter to check.</param>
        /// <returns>Return an escaped string.</returns>
        public static string ValidateLDAPSearchFilter(string ldapString)
        {
            // The backslash must be replaced first. Otherwise the backslashes added by the later
            // escapes would be escaped again. For example, "a*(b" becomes "a\2a\28b", and a
            // backslash in the input becomes "\5c".
            return ldapString.Replace("\\", "\\5c")
                             .Replace("*", "\\2a")
                             .Replace("(", "\\28")
                             .Replace(")", "\\29")
                             .Replace("\0", "\\00")
                             .Replace("/", "\\2f");
        }
    }
}
