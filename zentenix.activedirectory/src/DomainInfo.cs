/*
 * Discovers Active Directory domains, keeps them in static state and resolves NetBIOS domain names
 * to DNS names. GetDomains starts from one domain, adds the other domains of the current forest
 * and, when multi-forest authentication is on, the domains reached through outbound or
 * bidirectional trusts. It reads each domain's distinguishedName and objectGUID over a directory
 * connection. RefreshCache, CountDomains and GetCachedDomains share one static list that
 * GetDomains fills whenever it is null or empty. Each scan also rebuilds the enabled-DN set read
 * by DomainIsFoundAndEnabled and sets the root forest name that GetCachedDomains filters on.
 * Directory failures inside GetDomains and the lookup methods are logged and become empty lists or
 * null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;

using zentenix.activedirectory.Connections;
using zentenix.activedirectory.Containers;
using zentenix.log;

namespace zentenix.activedirectory
{
    public class DomainInfo
    {
        /// <summary>
        /// Forest name of the first domain GetDomains locates. GetCachedDomains compares it with
        /// each entry's ForestName, ignoring case, when trusted forests are not requested. It is
        /// set only once a scan gets that far, so a later scan that fails earlier keeps the
        /// previous value.
        /// </summary>
        private static string _rootForest = null;
        /// <summary>
        /// Result of the last scan, shared by every static reader. Readers rescan whenever it is
        /// null or empty, so an empty scan never counts as cached.
        /// </summary>
        private static IReadOnlyList<DomainInfo> _domainCache = null;
        /// <summary>
        /// Distinguished names of scanned domains that pass the EnabledDomainGuids filter, compared
        /// ignoring case. GetDomains replaces the set at the start of every scan.
        /// </summary>
        private static HashSet<string> _enabledDomainDistinguishedNames = null;
        /// <summary>
        /// A value of -1 means not yet counted. The forest-only path of CountDomains fills both
        /// counts together, and RefreshCache and a failed scan reset them to -1.
        /// </summary>
        private static int _forestDomainCount = -1;
        /// <summary>
        /// Counts current-forest and trusted-forest entries alike; it is filled only alongside
        /// _forestDomainCount.
        /// </summary>
        private static int _totalDomainCount = -1;

        private string _name;
        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// GetDomains passes this field and _guid directly as out arguments to
        /// getDomainDistinguishedNameAndGuid, because a property cannot be passed as an out
        /// argument.
        /// </summary>
        private string _distinguishedName;
        public string DistinguishedName
        {
            get { return _distinguishedName; }
            private set { _distinguishedName = value; }
        }

        /// <summary>
        /// String form of objectGUID. Entries read through getDomainDistinguishedNameAndGuid hold
        /// it lowercased, and GetDomains and GetCachedDomains match it against
        /// config.EnabledDomainGuids.
        /// </summary>
        private string _guid;
        public string GUID
        {
            get { return _guid; }
            private set { _guid = value; }
        }

        /// <summary>
        /// For trusted-forest domains this comes either from the target's rootDomainNamingContext
        /// or from the forest name passed to GetDomainInfo.
        /// </summary>
        private string _forestName;
        public string ForestName
        {
            get { return _forestName; }
            private set { _forestName = value; }
        }

        /// <summary>
        /// The only property with a public setter. GetDomains sets it true on every domain reached
        /// through a trust, and CountDomains uses it to keep those domains out of the forest count.
        /// </summary>
        public bool IsExtraForestEntity { get; set; }

        private bool _isRoot;
        /// <summary>
        /// True only on the first domain GetDomains adds: the forest root under DomainForestOrder,
        /// or the computer's own domain under the two other handled orders.
        /// </summary>
        public bool IsRoot
        {
            get { return _isRoot; }
            private set { _isRoot = value; }
        }

        /// <summary>
        /// Used as the text of the verbose "Found domain" log entry.
        /// </summary>
        public override string ToString()
        {
            return String.Format("DN: {0}, Root: {1}, Name: {2}, GUID: {3}, Forest: {4}", DistinguishedName, IsRoot ? "TRUE" : "FALSE", Name, GUID, ForestName);
        }

        /// <summary>
        /// refresh the cache of scanned domains
        /// </summary>
        /// <param name="config"></param>
        public static void RefreshCache(DomainQueryConfig config)
        {
            // Replaces the list and clears the two counts, so CountDomains counts again after a
            // refresh.
            _domainCache = GetDomains(config);
            // GetDomains has also replaced the enabled-DN set during that call, so
            // DomainIsFoundAndEnabled now answers from this scan.
            _forestDomainCount = -1;
            _totalDomainCount = -1;
        }

        /// <summary>
        /// count the number of domains in the current forest, and count the total number of domains in the primary domain plus any other trusted forests
        /// </summary>
        /// <param name="config"></param>
        /// <param name="includeTrustedForests">include domains from other forests trusted by the current forest</param>
        /// <returns></returns>
        public static int CountDomains(DomainQueryConfig config, bool includeTrustedForests = false)
        {
            // return cached value
            if (includeTrustedForests && _totalDomainCount >= 0) return _totalDomainCount;
            // Once either count is cached, later calls ignore config until RefreshCache clears it.
            if (!includeTrustedForests && _forestDomainCount >= 0) return _forestDomainCount;

            // refresh cache
            if (_domainCache == null || _domainCache.Count == 0)
            {
                // The config is used only here, when no list is loaded yet. A list already loaded
                // by GetCachedDomains or RefreshCache is reused as it is.
                _domainCache = GetDomains(config);
            }

            // failed to get domains
            if (_domainCache == null || _domainCache.Count == 0)
            {
                // A failed scan leaves the counts uncached, so a later call scans again once the
                // directory becomes reachable.
                _forestDomainCount = -1;
                _totalDomainCount = -1;
                return 0;
            }

            // return total count of domains
            if (includeTrustedForests)
            {
                // The trusted-forest count is the whole list's length, returned directly.
                // _totalDomainCount is filled only by the forest-only path below.
                return _domainCache.Count;
            }

            // count domains in current forest and total count
            _forestDomainCount = 0;
            _totalDomainCount = 0;
            foreach (DomainInfo domain in _domainCache)
            {
                if (domain.IsExtraForestEntity)
                {
                    _totalDomainCount++;
                }
                else
                {
                    _forestDomainCount++;
                    _totalDomainCount++;
                }
            }

            // return cached value
            if (includeTrustedForests) return _totalDomainCount;
            return _forestDomainCount;
        }

        /// <summary>
        /// Returns filtered copies of the cached domains, loading the cache first when it is null
        /// or empty. Entries with a blank Name, DistinguishedName, GUID or ForestName are logged
        /// and dropped. By default, only entries of _rootForest whose GUID is listed in a non-empty
        /// config.EnabledDomainGuids are kept. An empty scan yields an empty list.
        /// </summary>
        public static IReadOnlyList<DomainInfo> GetCachedDomains(DomainQueryConfig config, bool includeTrustedForests = false, bool includeDisabledDomains = false)
        {
            // refresh cache
            if (_domainCache == null || _domainCache.Count == 0)
            {
                _domainCache = GetDomains(config);
            }

            List<DomainInfo> domains = new List<DomainInfo>();
            foreach (DomainInfo domainInfo in _domainCache)
            {
                // Each blank field drops the entry with a log line rather than returning a partial
                // object.
                if (String.IsNullOrWhiteSpace(domainInfo.Name))
                {
                    Log.Write("Cached domain has an empty Name property.", LogCat.WRITE);
                    continue;
                }

                if (String.IsNullOrWhiteSpace(domainInfo.DistinguishedName))
                {
                    Log.Write("Cached domain has an empty DistinguishedName property.", LogCat.WRITE);
                    continue;
                }

                if (String.IsNullOrWhiteSpace(domainInfo.GUID))
                {
                    Log.Write("Cached domain has an empty GUID property.", LogCat.WRITE);
                    continue;
                }

                if (String.IsNullOrWhiteSpace(domainInfo.ForestName))
                {
                    Log.Write("Cached domain has an empty ForestName property.", LogCat.WRITE);
                    continue;
                }

                // skip extra-forest root domains
                if (!includeTrustedForests && 0 != String.Compare(domainInfo.ForestName, _rootForest, true))
                {
                    // String.Compare with ignoreCase true treats "CORP.LOCAL" and "corp.local" as
                    // the same forest. While _rootForest is null, every non-blank ForestName
                    // compares unequal and is skipped here.
                    continue;
                }

                // skip disabled domains
                if (!includeDisabledDomains && config.EnabledDomainGuids != null && config.EnabledDomainGuids.Count > 0 && !config.EnabledDomainGuids.Contains(domainInfo.GUID))
                {
                    // Example: if EnabledDomainGuids holds only g1, an entry with GUID g2 is
                    // skipped unless includeDisabledDomains is true. A null or empty set keeps
                    // every entry.
                    continue;
                }

                // New instances are returned, so a caller that sets the public IsExtraForestEntity
                // on a result leaves the cached entry unchanged.
                domains.Add(new DomainInfo()
                {
                    Name = String.Copy(domainInfo.Name),
                    DistinguishedName = String.Copy(domainInfo.DistinguishedName),
                    GUID = String.Copy(domainInfo.GUID),
                    ForestName = String.Copy(domainInfo.ForestName),
                    IsRoot = domainInfo.IsRoot ? true : false,
                    IsExtraForestEntity = domainInfo.IsExtraForestEntity ? true : false,
                });
            }
            return domains;
        }

        /// <summary>
        /// Get a list of DomainInfo objects representing the domains found in the current forest, and any other trusted forests if enabled
        ///     Domains can return multiple DomainInfo objects, with one for each forest the domain resides in
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        public static IReadOnlyList<DomainInfo> GetDomains(DomainQueryConfig config)
        {
            Log.Write("Retrieving a list of domains ({0})", LogCat.WRITE, config);
            List<DomainInfo> domains = new List<DomainInfo>();
            // The set is replaced before any lookup, so DomainIsFoundAndEnabled reports nothing
            // from the previous scan even if this one fails.
            _enabledDomainDistinguishedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            Stopwatch sw = null;
            if (config.MeasurePerformance)
            {
                sw = new Stopwatch();
                sw.Start();
            }

            Domain rootDomain = null;
            try
            {
                // get root domain and forest
                switch (config.DomainOrder)
                {
                    // DomainForestOrder starts from the forest root domain. CurrentDomainOnly and
                    // SingleDomainOnly start from the domain this computer belongs to.
                    case DomainContainer.MultipleDomainPreferenceOrder.DomainForestOrder:
                        rootDomain = Forest.GetCurrentForest().RootDomain;
                        break;
                    case DomainContainer.MultipleDomainPreferenceOrder.CurrentDomainOnly:
                    case DomainContainer.MultipleDomainPreferenceOrder.SingleDomainOnly:
                        rootDomain = Domain.GetComputerDomain();
                        break;
                    // Any other order leaves rootDomain null, which ends the scan with an empty
                    // list.
                    default:
                        break;
                }

                if (rootDomain == null)
                {
                    Log.Write("Failed to locate the domain using domain order {0}.", LogCat.USER_MSG, config.DomainOrder);
                    return new List<DomainInfo>();
                }

                // add root domain
                if (config.MeasurePerformance && sw != null)
                {
                    Log.Write("  Current Domain: {0} [{1}]", LogCat.WRITE, rootDomain.Name, sw.ElapsedMilliseconds);
                }
                else
                {
                    Log.Write("  Current Domain: {0}", LogCat.WRITE, rootDomain.Name);
                }

                DomainInfo domainInfo = new DomainInfo()
                {
                    Name = rootDomain.Name,
                    ForestName = rootDomain.Forest.Name,
                    IsRoot = true,
                    IsExtraForestEntity = false,
                };
                // This is set before the properties are read, so a first domain that later fails
                // validation still fixes the forest GetCachedDomains filters on.
                _rootForest = rootDomain.Forest.Name;

                try
                {
                    // read legacy DistinguishedName and GUID of the root domain
                    getDomainDistinguishedNameAndGuid(rootDomain, config, out domainInfo._distinguishedName, out domainInfo._guid);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception getting properties of the current domain {0}. Operation failed.", ex, rootDomain.Name);
                    // If the first domain's DN and GUID cannot be read, the whole scan is
                    // abandoned. A failure on a later current-forest domain only ends that loop.
                    return new List<DomainInfo>();
                }

                // add root domain to list if fields are not empty
                if (String.IsNullOrWhiteSpace(domainInfo.Name) || String.IsNullOrWhiteSpace(domainInfo.ForestName) || String.IsNullOrWhiteSpace(domainInfo.DistinguishedName) || String.IsNullOrWhiteSpace(domainInfo.GUID))
                {
                    // An invalid first domain is only logged. The scan goes on, so the returned
                    // list may have no IsRoot entry.
                    Log.Write("Invalid current domain: one or more value could not be read.", LogCat.USER_MSG);
                }
                else
                {
                    // we have found and read the root domain
                    Log.Write("Found domain: {0}", LogCat.VERBOSE, domainInfo);
                    domains.Add(domainInfo);

                    // add GUID to the list of enabled domains if:
                    // - EnabledDomainGuids is empty
                    // - it contains the GUID
                    if (config.EnabledDomainGuids == null || config.EnabledDomainGuids.Count == 0 || config.EnabledDomainGuids.Contains(domainInfo.GUID))
                    {
                        // Only this domain and current-forest domains enter this set; no
                        // trusted-forest domain is ever added.
                        _enabledDomainDistinguishedNames.Add(domainInfo.DistinguishedName);
                    }
                }

            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception getting root domain.", ex);
                return new List<DomainInfo>();
            }
            finally
            {
                // Runs on every path, including the early returns above, so the Domain object is
                // always disposed.
                if (rootDomain != null)
                {
                    rootDomain.Dispose();
                    rootDomain = null;
                }
            }

            // get additional domains
            try
            {
                // if multiple domains are allowed, also look for additional domains in the forest
                if (config.DomainOrder != DomainContainer.MultipleDomainPreferenceOrder.SingleDomainOnly)
                {
                    // list domains in current forest
                    try
                    {
                        // CurrentDomainOnly also reaches this loop; only SingleDomainOnly stops
                        // after the first domain. The forest is fetched again here regardless of
                        // which domain the scan started from.
                        using (Forest forest= Forest.GetCurrentForest())
                        {
                            foreach (Domain extraDomain in forest.Domains)
                            {
                                // skip current domain
                                if (domains.Any(d => d.ForestName == extraDomain.Forest.Name && d.Name == extraDomain.Name))
                                {
                                    // Skips the domain already added at the start, matched by
                                    // exact name and forest name.
                                    continue;
                                }

                                // get name and forest name
                                DomainInfo domainInfo = new DomainInfo()
                                {
                                    Name = extraDomain.Name,
                                    ForestName = forest.Name,
                                    IsExtraForestEntity = false,
                                };

                                // read legacy DistinguishedName and GUID
                                getDomainDistinguishedNameAndGuid(extraDomain, config, out domainInfo._distinguishedName, out domainInfo._guid);

                                // add to list if fields are not empty
                                if (String.IsNullOrWhiteSpace(domainInfo.Name) || String.IsNullOrWhiteSpace(domainInfo.ForestName) || String.IsNullOrWhiteSpace(domainInfo.DistinguishedName) || String.IsNullOrWhiteSpace(domainInfo.GUID))
                                {
                                    Log.Write("Invalid extra (non-current) domain: one or more value could not be read for domain {0}.", LogCat.USER_MSG, extraDomain.Name ?? "Name Not Available");
                                    continue;
                                }

                                // show found domain information
                                if (config.MeasurePerformance && sw != null)
                                {
                                    Log.Write("  Found additional domain: {0} ({1}) [{2}]", LogCat.WRITE, domainInfo.Name, domainInfo.ForestName, sw.ElapsedMilliseconds);
                                }
                                else
                                {
                                    Log.Write("  Found additional domain: {0} ({1})", LogCat.WRITE, domainInfo.Name, domainInfo.ForestName);
                                }

                                // we have found and read the domain
                                domains.Add(domainInfo);

                                // add GUID to the list of enabled domains if:
                                // - EnabledDomainGuids is empty
                                // - it contains the GUID
                                if (config.EnabledDomainGuids == null || config.EnabledDomainGuids.Count == 0 || config.EnabledDomainGuids.Contains(domainInfo.GUID))
                                {
                                    _enabledDomainDistinguishedNames.Add(domainInfo.DistinguishedName);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception getting other domains in the current forest.", ex);
                    }

                    // if extra forests are allowed, also look for domains in Trusted Forests
                    if (config.EnableMultiForestAuthentication)
                    {
                        Log.Write("Checking for additional domains in Trusted Forests...", LogCat.EXTRA_VERBOSE);
                        try
                        {
                            // Trusts are read from the current forest. Each target is then
                            // contacted through GetDomainInfo using the credentials in config.
                            TrustRelationshipInformationCollection trustRelationshipInfo = Forest.GetCurrentForest().GetAllTrustRelationships();
                            if (trustRelationshipInfo == null || trustRelationshipInfo.Count == 0)
                            {
                                Log.Write("No extra trust relationships found.", LogCat.EXTRA_VERBOSE);
                            }
                            else
                            {
                                foreach (TrustRelationshipInformation relationship in trustRelationshipInfo)
                                {
                                    // verbose output
                                    Log.Write("  Found trust relationship: {0} -> {1} ({2}, {3})", LogCat.EXTRA_VERBOSE, relationship.SourceName, relationship.TargetName, relationship.TrustDirection, relationship.TrustType);

                                    // Inbound trusts are skipped; outbound and bidirectional
                                    // targets are queried.
                                    if (relationship.TrustDirection == TrustDirection.Inbound)
                                    {
                                        Log.Write("  Inbound trust relationship not supported.", LogCat.EXTRA_VERBOSE);
                                        continue;
                                    }
                                    // A failure for one trust, including one inside the
                                    // child-domain walk, is logged and the next trust is tried.
                                    // Children added before the failure stay in the list.
                                    try
                                    {
                                        // get all domains in that forest
                                        DomainInfo extraRootDomain = GetDomainInfo(relationship.TargetName, config);
                                        // GetDomainInfo has already logged the failure when it
                                        // returns null.
                                        if (extraRootDomain == null) continue;

                                        // is fields are not empty
                                        if (String.IsNullOrWhiteSpace(extraRootDomain.Name) || String.IsNullOrWhiteSpace(extraRootDomain.ForestName) || String.IsNullOrWhiteSpace(extraRootDomain.DistinguishedName) || String.IsNullOrWhiteSpace(extraRootDomain.GUID))
                                        {
                                            Log.Write("Invalid extra-forest root domain: one or more value could not be read for forest {0}.", LogCat.USER_MSG, relationship.TargetName ?? "Name Not Available");
                                            continue;
                                        }

                                        // flag as extra forest object, needed to group users in the appropriate container
                                        extraRootDomain.IsExtraForestEntity = true;

                                        // add domain to list
                                        domains.Add(extraRootDomain);

                                        // get child domains if TrustType is Forest
                                        if (relationship.TrustType == TrustType.Forest)
                                        {
                                            // find domains in new forest
                                            using (Domain domain = Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, relationship.TargetName, config.Username, config.Password)))
                                            {
                                                // Childs
                                                foreach (TrustRelationshipInformation forestRelationship in domain.GetAllTrustRelationships())
                                                {
                                                    // skip parent domains
                                                    if (forestRelationship.TrustType != TrustType.ParentChild || forestRelationship.TrustDirection == TrustDirection.Inbound)
                                                    {
                                                        // From the trusted forest's root, only outbound or
                                                        // bidirectional parent-child trusts are followed.
                                                        // This yields the domains linked to that root as
                                                        // children; other trust types are ignored.
                                                        continue;
                                                    }

                                                    // Passing the root's ForestName lets GetDomainInfo
                                                    // skip its RootDSE query and tag the child with the
                                                    // trusted forest's name.
                                                    DomainInfo extraChildDomain = GetDomainInfo(forestRelationship.TargetName, config, extraRootDomain.ForestName);
                                                    if (extraChildDomain == null)
                                                    {
                                                        Log.Write("Failed to read extra-forest subdomain in forest {0}.", LogCat.WRITE, extraRootDomain.ForestName);
                                                        continue;
                                                    }

                                                    // is fields are not empty
                                                    if (String.IsNullOrWhiteSpace(extraChildDomain.Name) || String.IsNullOrWhiteSpace(extraChildDomain.ForestName) || String.IsNullOrWhiteSpace(extraChildDomain.DistinguishedName) || String.IsNullOrWhiteSpace(extraChildDomain.GUID))
                                                    {
                                                        Log.Write("Invalid extra-forest non-root domain: one or more value could not be read for forest {0}.", LogCat.USER_MSG, relationship.TargetName ?? "Name Not Available");
                                                        continue;
                                                    }

                                                    // flag as extra forest object, needed to group users in the appropriate container
                                                    extraChildDomain.IsExtraForestEntity = true;

                                                    // add domain to list
                                                    domains.Add(extraChildDomain);
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // NOTE: 0x8007203A means the remote domain could not be reached (server is not operational)
                                        // -- it could also mean a firewall was between the two domains, blocking the request... keep this this generic by going with LogCat.USER_MSG instead of LogCat.ERROR
                                        if (ex.HResult == unchecked((int)0x8007203A) || ex.Message.ToLowerInvariant().Contains("the server is not operational"))
                                        {
                                            Log.Write("Could not get information from the domain {0} in Trusted Forests. The server is not operational or could not be contacted (error code: {1}).", LogCat.USER_MSG, relationship.TargetName, ex.HResult);
                                        }
                                        else
                                        {
                                            Log.WriteException("Exception getting information from domain {0} in Trusted Forests.", ex, relationship.TargetName);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception looking for additional domains in Trusted Forests.", ex);
                        }
                    }
                }
                // Timing is logged only when the scan reaches this point; the early returns above
                // skip it.
                if (config.MeasurePerformance && sw != null)
                {
                    sw.Stop();
                    Log.Write("Operation took {0}ms.", LogCat.WRITE, sw.ElapsedMilliseconds);
                }

                // Order of the list: the first domain, then the other current-forest domains, then
                // each trusted-forest root followed by its children.
                return domains;
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception getting extra domains.", ex);
                return new List<DomainInfo>();
            }
        }

        /// <summary>
        /// read domain info through a directory entry connection, return null on failure
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        private static DomainInfo GetDomainInfo(string domainName, DomainQueryConfig config, string forestName = null)
        {
            Stopwatch sw = null;
            if (config.MeasurePerformance)
            {
                sw = new Stopwatch();
                sw.Start();
            }

            try
            {
                // Reads distinguishedName and objectGUID over one connection. Unlike
                // getDomainDistinguishedNameAndGuid, this keeps the GUID as read, without
                // lowercasing.
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector(domainName, config, false, false, true))
                {
                    DomainInfo info = new DomainInfo()
                    {
                        // get current
                        DistinguishedName = connection.Entry.Properties.ReadString("distinguishedName"),
                        GUID = connection.Entry.Properties.ReadGUID("objectGUID"),
                    };
                    // Name is derived from the DN through DomainHelper rather than read from the
                    // directory.
                    info.Name = DomainHelper.DistinguishedNameToPath(info.DistinguishedName, false);

                    // With no forest name given, a second connection to "<Name>/RootDSE" supplies
                    // rootDomainNamingContext.
                    if (String.IsNullOrWhiteSpace(forestName))
                    {
                        using (DirectoryEntryConnector extraConnection = new DirectoryEntryConnector(info.Name + "/RootDSE", config, false, false, false))
                        {
                            info.ForestName = extraConnection.Entry.Properties.ReadString("rootDomainNamingContext");
                            // A value containing "DC=" is treated as a distinguished name and
                            // converted to a domain name; any other value is used as it is.
                            if (info.ForestName.IndexOf("DC=", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                info.ForestName = DomainHelper.DistinguishedNameToDomainName(info.ForestName);
                            }
                        }
                    }
                    else
                    {
                        info.ForestName = forestName;
                    }

                    if (config.MeasurePerformance && sw != null)
                    {
                        Log.Write("  Found extra forest domain: {0} ({1}) [{2}]", LogCat.WRITE, info.Name, info.ForestName, sw.ElapsedMilliseconds);
                        sw.Stop();
                    }
                    else
                    {
                        Log.Write("  Found extra forest domain: {0} ({1})", LogCat.WRITE, info.Name, info.ForestName);
                    }

                    return info;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting information from domain {0}.", ex, domainName);
                // Any failure, including the RootDSE read, returns null, and both callers in
                // GetDomains then skip the domain.
                return null;
            }
        }

        /// <summary>
        /// Answers from the set built by the latest GetDomains call, so it is false before any
        /// scan, for trusted-forest domains, and for domains excluded by EnabledDomainGuids.
        /// Matching ignores case, so "DC=Corp,DC=Local" and "dc=corp,dc=local" both match.
        /// </summary>
        public static bool DomainIsFoundAndEnabled(string distinguishedName)
        {
            return _enabledDomainDistinguishedNames != null && _enabledDomainDistinguishedNames.Contains(distinguishedName);
        }

        /// <summary>
        /// get domain legacy DistinguishedName and GUID through a directory entry connection to the domain
        /// </summary>
        /// <param name="domain"></param>
        /// <param name="distinguishedName"></param>
        /// <param name="guid"></param>
        private static void getDomainDistinguishedNameAndGuid(Domain domain, DomainQueryConfig config, out string distinguishedName, out string guid)
        {
            // Exceptions from the connection or the reads propagate. GetDomains abandons the scan
            // for its first domain, but only ends the forest loop for the others.
            using (DirectoryEntryConnector connection = new DirectoryEntryConnector(domain.Name, config, false, false, true))
            {
                // get current
                distinguishedName = connection.Entry.Properties.ReadString("distinguishedName");

                guid = connection.Entry.Properties.ReadGUID("objectGUID");
                // Only a non-blank value is lowercased, so the blank checks in GetDomains still
                // reject a missing GUID.
                if (!String.IsNullOrWhiteSpace(guid)) guid = guid.ToLower();
            }
        }

        /// <summary>
        /// escape special characters of a value placed inside an LDAP search filter
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string escapeLdapFilterValue(string value)
        {
            if (value == null) return null;
            // Capacity starts at the input length; each escaped character adds two more characters
            // to the output.
            StringBuilder escaped = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Example: "a*(b)" becomes "a\2a\28b\29", so the search matches those literal
                // characters instead of reading * as a wildcard or the parentheses as filter
                // syntax. Only these five characters are escaped.
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Use DirectorySearcher to find the place in LDAP where the specified domain
        /// is found enumerated, to look up the DNS name of a LDAP server present in the
        /// domain known only by NetBIOS name.
        /// </summary>
        /// <param name="netBiosName"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public static string GetDNSNameFromNetBIOSName(string netBiosName, DomainQueryConfig config)
        {
            // When the config asks for it, the System.DirectoryServices.Protocols path is used
            // instead. Both paths return null on a failure or when nothing matches.
            if (config.UseLDAPForNetBIOSUnshortening)
            {
                return GetDNSNameFromNetBIOSName_LDAPAlternative(netBiosName, config);
            }

            // get configuration partition
            string configContext = null;
            try
            {
                using (DirectoryEntryConnector rootConnection = new DirectoryEntryConnector("RootDSE", config, false, false, true))
                {
                    // RootDSE names the configuration partition, whose Partitions container holds
                    // the crossRef entries searched below.
                    configContext = rootConnection.Entry.Properties.ReadString("configurationNamingContext");
                }

                if (String.IsNullOrWhiteSpace(configContext))
                {
                    return null;
                }

                // look partition in parent's sub-objects
                using (DirectoryEntryConnector connection = new DirectoryEntryConnector("cn=Partitions," + configContext, config, false, false, true))
                {
                    // Example: for "CORP" the filter is
                    // (&(objectcategory=Crossref)(nETBIOSName=CORP)(netBIOSName=*)). The last term
                    // keeps only crossRefs that carry a NetBIOS name, and OneLevel searches only
                    // the direct children of Partitions.
                    using (DirectorySearcher searcher = new DirectorySearcher(connection.Entry, String.Format("(&(objectcategory=Crossref)(nETBIOSName={0})(netBIOSName=*))", escapeLdapFilterValue(netBiosName)), new[] { "dnsRoot" }, System.DirectoryServices.SearchScope.OneLevel))
                    {
                        // Only the first match is used.
                        SearchResult result = searcher.FindOne();
                        if (result != null)
                        {
                            return result.Properties.ReadString("dnsRoot");
                        }
                        else {
                            return null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting domain DNS name from NetBIOS name.", ex);
                return null;
            }
        }

        /// <summary>
        /// Resolves a NetBIOS domain name to its dnsRoot with two LDAP searches. First, a base
        /// search with no base DN reads configurationNamingContext from the root DSE. Then a
        /// one-level search under that context's Partitions container matches the crossRef by
        /// nETBIOSName. Null is returned when either search finds no entry, the context is blank,
        /// or anything throws.
        /// </summary>
        public static string GetDNSNameFromNetBIOSName_LDAPAlternative(string netBiosName, DomainQueryConfig config)
        {
            // get configuration partition
            string configContext = null;
            try
            {
                using (Connections.LDAP connection = new Connections.LDAP(config, null, false, false))
                {
                    SearchRequest request = new SearchRequest(null, "(objectClass=*)", System.DirectoryServices.Protocols.SearchScope.Base, new[] { "configurationNamingContext" })
                    {
                        // A SizeLimit of 0 sets no entry limit in the request. The time limit is
                        // config.TimeoutMinutes whole minutes, so a value of 2 gives 00:02:00.
                        SizeLimit = 0,
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                    };
                    SearchResponse response = connection.SendSearchRequest(request);
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return null;
                    }
                    // Only the first entry of the root DSE response is read.
                    configContext = response.Entries[0].Attributes.ReadString("configurationNamingContext");
                }

                if (String.IsNullOrWhiteSpace(configContext))
                {
                    return null;
                }

                // look for partition object using base dn
                using (Connections.LDAP connection = new Connections.LDAP(config, null, false, false))
                {
                    // A separate connection is opened for this search. The filter value is escaped
                    // the same way as in GetDNSNameFromNetBIOSName.
                    SearchRequest request = new SearchRequest("cn=Partitions," + configContext, "(&(objectcategory=Crossref)(nETBIOSName=" + escapeLdapFilterValue(netBiosName) + ")(netBIOSName=*))", System.DirectoryServices.Protocols.SearchScope.OneLevel, new[] { "dnsRoot" })
                    {
                        SizeLimit = 0,
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                    };
                    SearchResponse response = connection.SendSearchRequest(request);
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return null;
                    }
                    // The first entry's dnsRoot is returned even if several crossRefs match.
                    return response.Entries[0].Attributes.ReadString("dnsRoot");
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting domain DNS name from NetBIOS name using LDAP alternative.", ex);
                return null;
            }
        }
    }
}
