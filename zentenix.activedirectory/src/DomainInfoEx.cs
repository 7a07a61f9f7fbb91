/*
 * Builds a list of Active Directory domains visible from the current machine. It collects every
 * domain of the current forest, then follows non-inbound forest trusts to the root domain of each
 * trusted forest and its child domains. GetDomains drives this, filling each DomainInfoEx with
 * names, GUID, an LDAPS probe result from IsSSLSupported and controllers from
 * GetDomainControllers. Current-forest domains are read through the Domain object plus
 * getDomainDistinguishedNameAndGuid, while trusted domains go through GetDomainInfo, which binds
 * over LDAP with settings built from the caller's config. Failures are logged and become skipped
 * entries, null or an empty list rather than exceptions. GetDNSNameFromNetBIOSName separately maps
 * a NetBIOS name to a DNS root through the configuration partition.
 */
using zentenix.activedirectory.Connections;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace zentenix.activedirectory
{
    /// <summary>
    /// Describes one discovered domain. Instances are built by the static methods of this class,
    /// which set the properties through their private setters.
    /// </summary>
    [Obsolete]
    public class DomainInfoEx
    {
        private static string _rootForest;

        public string Name { get; private set; }
        public string DistinguishedName { get; private set; }
        public string GUID { get; private set; }
        public string ForestName { get; private set; }
        /// <summary>
        /// True when the domain is its forest's root. For trusted forests, GetDomains sets it on
        /// the domain reached directly through the forest trust.
        /// </summary>
        public bool IsRoot { get; private set; }
        public List<DomainControllerInfo> DomainControllers { get; private set; }
        /// <summary>
        /// Result of IsSSLSupported at discovery time, meaning a connection with LDAPSSLEnabled set
        /// succeeded and returned a named entry.
        /// </summary>
        public bool SSLSupported { get; private set; }

        public override string ToString()
        {
            return string.Format("DN: {0}, Root: {1}, Name: {2}, GUID: {3}, Forest: {4}", DistinguishedName, IsRoot, Name, GUID, ForestName);
        }

        /// <summary>
        /// Each stage has its own try/catch, so a failure in the current-forest pass still lets the
        /// trust pass run. Only an exception escaping both is caught by the outer handler.
        /// </summary>
        [Obsolete]
        public static IReadOnlyList<DomainInfoEx> GetDomains(DomainQueryConfig config)
        {
            Log.Write("Retrieving a list of domains ({0})", LogCat.Debug, config);
            List<DomainInfoEx> domains = new List<DomainInfoEx>();
            // Created only when MeasurePerformance is set. Logged times are milliseconds since the
            // start of the whole call, not per domain.
            System.Diagnostics.Stopwatch sw = null;
            if (config.MeasurePerformance)
            {
                sw = new System.Diagnostics.Stopwatch();
                sw.Start();
            }

            try
            {
                try
                {
                    using (Forest forest = Forest.GetCurrentForest())
                    {
                        foreach (Domain currentForestDomain in forest.Domains)
                        {
                            // Skips a domain already recorded with the same forest and name, so a
                            // domain enumerated twice is added once.
                            if (!domains.Where(d => d.ForestName == currentForestDomain.Forest.Name && d.Name == currentForestDomain.Name).Any())
                            {
                                // IsRoot compares names case-insensitively. For example, root
                                // CORP.local and domain corp.local give true.
                                DomainInfoEx domain = new DomainInfoEx()
                                {
                                    Name = currentForestDomain.Name,
                                    ForestName = forest.Name,
                                    IsRoot = string.Compare(forest.RootDomain.Name, currentForestDomain.Name, true) == 0 ? true : false,
                                };

                                // DN and GUID come from an LDAP bind to the domain name using the
                                // caller's config as passed, whereas the trust path first turns
                                // off same-site controller lookup.
                                getDomainDistinguishedNameAndGuid(currentForestDomain, config, out string distinguishedName, out string guid);
                                domain.DistinguishedName = distinguishedName;
                                domain.GUID = guid;
                                // Each domain costs one extra connection attempt for the SSL
                                // probe, which swallows its own errors and reports false.
                                domain.SSLSupported = IsSSLSupported(currentForestDomain.Name, config);

                                if (config.MeasurePerformance && sw != null)
                                {
                                    Log.Write("  Found domain: {0} ({1}) [{2}]", LogCat.Debug, domain.Name, domain.ForestName, sw.ElapsedMilliseconds);
                                }
                                else
                                {
                                    Log.Write("  Found domain: {0} ({1})", LogCat.Debug, domain.Name, domain.ForestName);
                                }
                                domain.DomainControllers = GetDomainControllers(currentForestDomain);

                                domains.Add(domain);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logging instead of rethrowing keeps the domains already added and lets the
                    // trusted-forest pass below still run.
                    Log.WriteException("Exception getting other domains in the current forest.", ex);
                }

                Log.Write("Checking for additional domains in Trusted Forests...", LogCat.Information);
                try
                {
                    // The forest is fetched again here, and the trusts listed are those of the
                    // current forest. A null or empty collection only logs a message.
                    TrustRelationshipInformationCollection tCollection = Forest.GetCurrentForest().GetAllTrustRelationships();
                    if (tCollection == null || tCollection.Count == 0)
                    {
                        Log.Write("No extra trust relationships found.", LogCat.Information);
                    }
                    else
                    {
                        foreach (TrustRelationshipInformation trust in tCollection)
                        {
                            Log.Write("  Found trust relationship: {0} -> {1} ({2}, {3})", LogCat.Information, trust.SourceName, trust.TargetName, trust.TrustDirection, trust.TrustType);
                            // Inbound-only trusts are skipped, while outbound and bidirectional
                            // ones continue.
                            if (trust.TrustDirection == TrustDirection.Inbound)
                            {
                                Log.Write("  Inbound trust relationship not supported.", LogCat.Information);
                                continue;
                            }

                            try
                            {
                                // Only forest trusts are followed. Trusts of other types are
                                // logged above and otherwise ignored.
                                if (trust.TrustType == TrustType.Forest)
                                {
                                    // The trust target is opened as a domain with the configured
                                    // username and password.
                                    using (Domain domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, trust.TargetName, config.Username, config.Password)))
                                    {
                                        // GetDomainInfo returns null on failure, in which case
                                        // neither this domain nor its children are added.
                                        DomainInfoEx tdi = GetDomainInfo(domain.Name, config);
                                        if (tdi != null)
                                        {
                                            // The trust target is treated as the trusted forest's
                                            // root, so IsRoot is set without comparing names.
                                            tdi.IsRoot = true;
                                            tdi.DomainControllers = GetDomainControllers(domain);

                                            domains.Add(tdi);

                                            // Only the trusted root's own trusts are enumerated,
                                            // so children are visited one level deep and
                                            // grandchildren are not reached.
                                            foreach (TrustRelationshipInformation neighbour in domain.GetAllTrustRelationships())
                                            {
                                                // Parent-child trusts that are inbound-only are
                                                // skipped, matching the direction rule used for
                                                // forest trusts.
                                                if (neighbour.TrustType == TrustType.ParentChild && neighbour.TrustDirection != TrustDirection.Inbound)
                                                {
                                                    using (Domain childDomain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, neighbour.TargetName, config.Username, config.Password)))
                                                    {
                                                        // Passing the parent's forest name skips the RootDSE
                                                        // lookup that GetDomainInfo would otherwise make.
                                                        DomainInfoEx cdi = GetDomainInfo(childDomain.Name, config, tdi.ForestName);
                                                        if (cdi != null)
                                                        {
                                                            cdi.DomainControllers = GetDomainControllers(childDomain);
                                                            domains.Add(cdi);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // This HResult, or a message containing the phrase, is logged as a
                                // warning about an unreachable server, and any other error is
                                // logged as an exception. Either way the loop moves to the next
                                // trust. Children not yet visited for this trust are dropped, and
                                // a trusted root already added stays in the list.
                                if (ex.HResult == -2147016646 || ex.Message.ToLowerInvariant().Contains("the server is not operational"))
                                {
                                    Log.Write("Could not get information from the domain {0} in Trusted Forests. The server is not operational or could not be contacted (error code: {1}).", LogCat.Warning, trust.TargetName, ex.HResult);
                                }
                                else
                                {
                                    Log.WriteException("Exception getting information from domain {0} in Trusted Forests.", ex, trust.TargetName);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception looking for additional domains in Trusted Forests.", ex);
                }

                if (config.MeasurePerformance && sw != null)
                {
                    sw.Stop();
                    Log.Write("Operation took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }

                return domains;
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception getting extra domains.", ex);
                // Domains collected before the failure are discarded, so the caller sees an empty
                // list.
                return new List<DomainInfoEx>();
            }
        }

        /// <summary>
        /// Builds a DomainControllerInfo for each controller the Domain object lists, in its
        /// enumeration order.
        /// </summary>
        private static List<DomainControllerInfo> GetDomainControllers(Domain domain)
        {
            List<DomainControllerInfo> results = new List<DomainControllerInfo>();

            foreach (DomainController dc in domain.DomainControllers)
            {
                DomainControllerInfo dci = new DomainControllerInfo();
                // If reading the name, site or global-catalog state throws, the controller is
                // skipped instead of being added half-filled.
                try
                {
                    dci.ServerName = dc.Name;
                    dci.SiteName = dc.SiteName;
                    dci.GlobalCatalog = dc.IsGlobalCatalog();
                    dci.ReadOnly = false;
                }
                catch (Exception)
                {
                    continue;
                }

                results.Add(dci);
            }

            return results;
        }

        /// <summary>
        /// Works on a DomainQueryConfig built from config with same-site lookup off and SSL on. It
        /// returns true only when the connector reports Connected and its Entry has a non-blank
        /// Name. Any exception, including one from the constructor, yields false.
        /// </summary>
        private static bool IsSSLSupported(string domainName, DomainQueryConfig config)
        {
            DomainQueryConfig sslConfig = new DomainQueryConfig(config);
            sslConfig.TryToFindDCInSameSite = false;
            sslConfig.LDAPSSLEnabled = true;

            try
            {
                using (DirectoryEntryConnector dec = new DirectoryEntryConnector(domainName, sslConfig, DirectoryEntryConnector.ConnectorOptions.ChaseAllReferrals | DirectoryEntryConnector.ConnectorOptions.DisableControllerDiscovery))
                {
                    if (!dec.Connected)
                    {
                        return false;
                    }

                    if (dec.Entry == null || string.IsNullOrWhiteSpace(dec.Entry.Name))
                    {
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads a domain over LDAP rather than through a Domain object. It returns null after
        /// logging on any failure, including a missing Entry, so callers must check for null.
        /// </summary>
        private static DomainInfoEx GetDomainInfo(string domainName, DomainQueryConfig config, string forestName = null)
        {
            System.Diagnostics.Stopwatch sw = null;
            if (config.MeasurePerformance)
            {
                sw = new System.Diagnostics.Stopwatch();
                sw.Start();
            }

            try
            {
                DomainQueryConfig domainConfig = new DomainQueryConfig(config);
                domainConfig.TryToFindDCInSameSite = false;

                using (DirectoryEntryConnector dec = new DirectoryEntryConnector(domainName, domainConfig, DirectoryEntryConnector.ConnectorOptions.ChaseAllReferrals | DirectoryEntryConnector.ConnectorOptions.DisableControllerDiscovery)) 
                {
                    DomainInfoEx ex = new DomainInfoEx()
                    {
                        DistinguishedName = DomainPropertyReader.ReadString(dec.Entry.Properties, "distinguishedName"),
                        GUID = DomainPropertyReader.ReadGUID(dec.Entry.Properties, "objectGUID"),
                    };

                    // Name is derived from the distinguished name read from the directory, not
                    // copied from domainName, so it follows what the server reports.
                    ex.Name = DomainHelper.DistinguishedNameToPath(ex.DistinguishedName, false);

                    if (string.IsNullOrWhiteSpace(forestName))
                    {
                        // Get the domain name of the forest.
                        using (DirectoryEntryConnector deFR = new DirectoryEntryConnector(ex.Name + "/RootDSE", domainConfig, false, false, false))
                        {
                            // rootDomainNamingContext holds the forest root's distinguished name.
                            // When it contains DC= components it is converted to a domain name;
                            // otherwise the raw value is kept. A null value makes IndexOf throw,
                            // which the outer catch turns into a null result.
                            ex.ForestName = DomainPropertyReader.ReadString(deFR.Entry.Properties, "rootDomainNamingContext");
                            if (ex.ForestName.IndexOf("DC=", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                ex.ForestName = DomainHelper.DistinguishedNameToDomainName(ex.ForestName);
                            }
                        }
                    }
                    else
                    {
                        ex.ForestName = forestName;
                    }

                    // domainConfig already has same-site lookup off; IsSSLSupported also enables
                    // SSL on the config it builds for the probe.
                    ex.SSLSupported = IsSSLSupported(domainName, domainConfig);
                    if (ex.SSLSupported)
                    {
                        Log.Write("Domain " + domainName + " supports SSL.", LogCat.Debug);
                    }
                    else
                    {
                        Log.Write("Domain " + domainName + " does NOT support SSL.", LogCat.Debug);
                    }

                    if (config.MeasurePerformance && sw != null)
                    {
                        Log.Write("  Found extra forest domain: {0} ({1}) [{2}]", LogCat.Debug, ex.Name, ex.ForestName, sw.ElapsedMilliseconds);
                        sw.Stop();
                    }
                    else
                    {
                        Log.Write("  Found extra forest domain: {0} ({1})", LogCat.Debug, ex.Name, ex.ForestName);
                    }

                    return ex;
                }

            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting information from domain {0}.", ex, domainName);
                return null;
            }
        }

        /// <summary>
        /// Fills DN and GUID for a current-forest domain. Unlike GetDomainInfo it has no catch, so
        /// a failed bind or missing Entry propagates to the current-forest handler in GetDomains
        /// and ends that whole pass.
        /// </summary>
        private static void getDomainDistinguishedNameAndGuid(Domain domain, DomainQueryConfig config, out string distinguishedName, out string guid)
        {
            distinguishedName = null;
            guid = null;

            using (DirectoryEntryConnector dec = new DirectoryEntryConnector(domain.Name, config, DirectoryEntryConnector.ConnectorOptions.ChaseAllReferrals | DirectoryEntryConnector.ConnectorOptions.DisableControllerDiscovery))
            {
                distinguishedName = DomainPropertyReader.ReadString(dec.Entry.Properties, "distinguishedName");
                guid = DomainPropertyReader.ReadGUID(dec.Entry.Properties, "objectGUID");
                // The GUID is lowercased when present, and a null or blank value is left as it is.
                if (!string.IsNullOrWhiteSpace(guid))
                {
                    guid = guid.ToLower();
                }
            }
        }

        /// <summary>
        /// Maps a NetBIOS domain name to its DNS name. It reads configurationNamingContext from
        /// RootDSE, then searches the Partitions container one level down for the crossRef whose
        /// NetBIOS name matches, returning its dnsRoot. It returns null when nothing matches or
        /// when anything throws.
        /// </summary>
        public static string GetDNSNameFromNetBIOSName(string netBiosName, DomainQueryConfig config)
        {
            try
            {
                string configurationNamingContext = null;
                using (DirectoryEntryConnector dec = new DirectoryEntryConnector("RootDSE", config, false, false, true))
                {
                    configurationNamingContext = DomainPropertyReader.ReadString(dec.Entry.Properties, "configurationNamingContext");
                }
                // Without the configuration naming context, the Partitions container path can't be
                // built.
                if (string.IsNullOrWhiteSpace(configurationNamingContext))
                {
                    return null;
                }

                // The name is escaped before it goes into the filter, so characters such as * or (
                // in the input match literally instead of changing the query. Only dnsRoot is
                // requested.
                using (DirectoryEntryConnector dec = new DirectoryEntryConnector("cn=Partitions," + configurationNamingContext, config, false, false, true))
                using (DirectorySearcher ds = new DirectorySearcher(dec.Entry, string.Format("(&(objectcategory=Crossref)(nETBIOSName={0})(netBIOSName=*))", EscapeLdapFilterValue(netBiosName)), new string[] { "dnsRoot" }, SearchScope.OneLevel))
                {
                    // FindOne returns only the first match, or null when there is none.
                    SearchResult sr = ds.FindOne();
                    if (sr != null)
                    {
                        return DomainPropertyReader.ReadString(sr.Properties, "dnsRoot");
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting domain DNS name from NetBIOS name.", ex);
                return null;
            }
        }

        /// <summary>
        /// Escapes LDAP filter special characters as a backslash plus two hex digits, one input
        /// character at a time. Because of that single pass, a backslash in the input is never
        /// escaped twice. For example, a*(b) becomes a\2a\28b\29. Null or empty input is returned
        /// unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Plain value holder filled by GetDomainControllers. GlobalCatalog comes from
        /// IsGlobalCatalog on the controller, and ServerName and SiteName are copied from its
        /// properties.
        /// </summary>
        public struct DomainControllerInfo
        {
            public string ServerName;
            public string SiteName;
            public bool GlobalCatalog;
            public bool ReadOnly;
        }
    }
}
