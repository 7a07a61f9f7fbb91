/*
 * Reads the Active Directory container tree through System.DirectoryServices.
 * GetDirectoryStructure starts from GetRoot and fills the root from one subtree search of OUs and
 * containers, which MakeHierarchical folds into a tree by distinguished name. Unless the config
 * asks for a single domain only, each domain from GetDomainRoots is then appended as a further
 * child of the root and filled the same way. GetDomainRoots walks the forest and the current
 * domain's children, removing duplicates by GUID and applying the config's enabled-domain list.
 * GetChangedOUs separately returns the GUIDs of domains, OUs and containers changed since a given
 * time. One CancellationToken is checked between domains and between hierarchy nodes.
 */
using zentenix.log;
using System;
using System.Linq;
using System.DirectoryServices;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Users;
using zentenix.activedirectory.Connections;
using zentenix.activedirectory.LDAP;
using System.DirectoryServices.ActiveDirectory;
using System.Collections.Generic;
using System.Threading;

namespace zentenix.activedirectory.Containers
{
    /// <summary>
    /// Core functionality for retrieving information on Domain Containers from Active Directory
    /// </summary>
    internal class DomainContainerQueryDirectorySearcher : DomainContainerQueryBase
    {
        /// <summary>
        /// Reads the root container of the current domain
        /// </summary>
        /// <returns>Root AD Container</returns>
        public override DomainContainer GetRoot(DomainQueryConfig config)
        {
            // Any failure here, such as not finding or not binding to the current domain, is
            // logged and turned into a null return, which GetDirectoryStructure treats as having
            // nothing to show.
            try
            {
                // The domain object is disposed when this block ends; only its Name is used, to
                // bind the connector below.
                using (var domain = GetCurrentDomain(config))
                {
                    // The entry bound through this connector supplies the root's name, GUID,
                    // distinguishedName and ADsPath.
                    using (var dc = new DirectoryEntryConnector(domain.Name, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                    {
                        var root = new DomainContainer
                        {
                            Name = dc.Entry.Name,
                            GUID = dc.Entry.Guid.ToString(),
                            DistinguishedName = DomainPropertyReader.ReadString(dc.Entry.Properties, "distinguishedName"),
                            Path = dc.Entry.Path
                        };
                        // An empty name gets a fixed label. A name such as DC=corp is cut after
                        // its three-character prefix, giving corp. Names without that prefix are
                        // kept unchanged.
                        if (String.IsNullOrWhiteSpace(root.Name))
                        {
                            root.Name = "Top Level Domain";
                        }
                        else if (root.Name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                        {
                            root.Name = root.Name.Substring(3);
                        }

                        return root;
                    }
                }
            }
            catch (Exception exGetRoot)
            {
                // Swallowed on purpose, so callers get null instead of an exception.
                Log.WriteException("Exception getting root container.", exGetRoot);
            }

            return null;
        }

        /// <summary>
        /// Executes queries against the Active Directory for Additional Domains
        /// </summary>
        /// <returns>List of AD Domains</returns>
        public override List<DomainContainer> GetDomainRoots(DomainQueryConfig config)
        {
            // An exception outside the per-domain try blocks, such as failing to read the forest
            // or the current domain, discards everything found so far and yields an empty list.
            try
            {
                var dRoots = new List<DomainContainer>();
                // GUIDs already handled. The current domain's GUID goes in first, so that domain
                // is never returned here; GetDirectoryStructure already has it as the root.
                var roots = new List<Guid>();

                // Attempt to read a list of all domains
                using (Forest forest = Forest.GetCurrentForest())
                {
                    // The current domain supplies both the GUID to exclude and the Children
                    // collection scanned further down.
                    using (var mainDomain = GetCurrentDomain(config))
                    {
                        using (var dc = new DirectoryEntryConnector(mainDomain.Name, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                        {
                            roots.Add(dc.Entry.Guid);
                        }

                        // Every domain in the forest is tried, including the current one, which
                        // the GUID check then skips. Example: in a forest of corp and sales where
                        // corp is current, corp's GUID is already in roots, so only sales is
                        // added.
                        if (forest.Domains.Count > 0)
                        {
                            // See if we can get additional domain details
                            foreach (Domain domain in forest.Domains)
                            {
                                Log.Write("Checking domain {0}.", LogCat.Log, domain.Name);
                                // Per-domain try: a domain that cannot be reached is logged, and
                                // the loop moves on to the next one.
                                try
                                {
                                    using (var dc = new DirectoryEntryConnector(domain.Name, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                                    {
                                        if (dc.Entry == null)
                                        {
                                            Log.Write("Failed to read extra domain.", LogCat.Error);
                                            continue;
                                        }
                                        // A null enabled list accepts every domain. A non-null
                                        // list, even an empty one, keeps only domains whose
                                        // lowercase GUID string it contains.
                                        if (config.EnabledDomainGuids != null && !config.EnabledDomainGuids.Contains(dc.Entry.Guid.ToString().ToLowerInvariant()))
                                        {
                                            Log.Write("Skipping disabled domain {0}.", LogCat.Log, domain.Name);
                                            continue;
                                        }
                                        // Stops the same domain from being returned twice when it
                                        // is reached more than once.
                                        if (roots.Contains(dc.Entry.Guid))
                                        {
                                            Log.Write("Domain already recorded.", LogCat.Log);
                                            continue;
                                        }
                                        roots.Add(dc.Entry.Guid);
                                        // Same naming rule as GetRoot, with a different fallback
                                        // label.
                                        var name = dc.Entry.Name;
                                        if (string.IsNullOrWhiteSpace(name))
                                        {
                                            name = "Additional Domain";
                                        }
                                        else if (name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                                        {
                                            name = name.Substring(3);
                                        }
                                        dRoots.Add(new DomainContainer
                                        {
                                            Name = name,
                                            GUID = dc.Entry.Guid.ToString(),
                                            DistinguishedName = DomainPropertyReader.ReadString(dc.Entry.Properties, "distinguishedName"),
                                            Path = dc.Path.ToString(LdapFormatOptions.Protocol | LdapFormatOptions.DistinguishedName, false),
                                            IsExtraDomain = true
                                        });
                                        Log.Write("Found non-root additional domain {0}.", LogCat.Log, dc.Entry.Name);
                                    }
                                }
                                catch (Exception exExtraDomain)
                                {
                                    Log.WriteException("Exception getting additional domain.", exExtraDomain);
                                }
                            }
                        }

                        // Children of the current domain are scanned after the forest. A child
                        // already taken by the forest loop is skipped by the GUID check, so only
                        // children not seen there are added here.
                        if (mainDomain.Children.Count > 0)
                        {
                            // Process children
                            foreach (Domain domain in mainDomain.Children)
                            {
                                Log.Write("Checking child domain {0}.", LogCat.Log, domain.Name);
                                try
                                {
                                    using (var dc = new DirectoryEntryConnector(domain.Name, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                                    {
                                        // There is no separate null test of the entry here. Any
                                        // exception while reading it falls to the catch below, and
                                        // that child is skipped.
                                        if (config.EnabledDomainGuids != null && !config.EnabledDomainGuids.Contains(dc.Entry.Guid.ToString().ToLowerInvariant()))
                                        {
                                            Log.Write("Skipping disabled domain {0}.", LogCat.Log, domain.Name);
                                            continue;
                                        }
                                        if (roots.Contains(dc.Entry.Guid))
                                        {
                                            Log.Write("Domain already recorded.", LogCat.Log);
                                            continue;
                                        }
                                        roots.Add(dc.Entry.Guid);
                                        dRoots.Add(new DomainContainer
                                        {
                                            Name = string.IsNullOrWhiteSpace(dc.Entry.Name) ? "Child Domain" : dc.Entry.Name,
                                            GUID = dc.Entry.Guid.ToString(),
                                            DistinguishedName = DomainPropertyReader.ReadString(dc.Entry.Properties, "distinguishedName"),
                                            Path = dc.Path.ToString(LdapFormatOptions.Protocol | LdapFormatOptions.DistinguishedName, false),
                                            IsExtraDomain = true
                                        });
                                        Log.Write("Found child domain of the root: {0}.", LogCat.Log, dc.Entry.Name);
                                    }
                                }
                                catch (Exception exExtraDomain)
                                {
                                    Log.WriteException("Exception getting child domain.", exExtraDomain);
                                }
                            }
                        }
                    }
                }

                return dRoots;
            }
            catch (Exception exGetExtraDomains)
            {
                Log.WriteException("Exception getting domain root containers.", exGetExtraDomains);
            }

            return new List<DomainContainer>();
        }

        /// <summary>
        /// Executes queries against the Active Directory for Containers
        /// </summary>
        /// <param name="flags">Flags indicating which items to include (default: None)</param>
        /// <returns>Root AD Container with its children</returns>
        public override DomainContainer GetDirectoryStructure(DomainQueryConfig config, CancellationToken cancellationToken, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None)
        {
            Log.Write("Get AD Directory Structure (Flags: {0}, Config: {1})", LogCat.Log, flags.ToString(), config);

            // A null root ends the call with null, and nothing else is queried.
            DomainContainer root = GetRoot(config);
            if (root == null)
            {
                return null;
            }

            // Exceptions from the child search are not caught in this method and reach the caller
            // as DomainException.
            root.Children = GetChildContainersWithLDAP(config, cancellationToken, root.DistinguishedName);

            // Additional Domains
            if (config.DomainOrder != DomainContainer.MultipleDomainPreferenceOrder.SingleDomainOnly)
            {
                Log.Write("Checking for additional domains to populate...", LogCat.Log);

                var extraDomainRoots = GetDomainRoots(config);

                Log.Write("Searching for child objects of {0} domains...", LogCat.Log, extraDomainRoots.Count);
                foreach (var extraDomain in extraDomainRoots)
                {
                    // A domain without a distinguishedName is skipped, because the child search
                    // uses it as its search base and throws on a blank path.
                    if (String.IsNullOrWhiteSpace(extraDomain.DistinguishedName))
                    {
                        Log.Write("Cannot scan root domain without path information: {0}.", LogCat.Error, extraDomain.Name);
                        continue;
                    }

                    // Cancellation is checked before each domain. Domains already added keep their
                    // children, and later ones are left out of the tree entirely.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Log.Write("Search aborted early.", LogCat.Info);
                        break;
                    }

                    // Add as child of root
                    root.Children.Add(extraDomain);

                    // Get children
                    extraDomain.Children = GetChildContainersWithLDAP(config, cancellationToken, extraDomain.DistinguishedName);
                }
            }

            return root;
        }

        /// <summary>
        /// Executes query for child objects
        /// </summary>
        /// <param name="parentPath">Parent path for which to find children.</param>
        /// <param name="flags">Defines which LDAP types to return (default None)</param>
        /// <returns>List of child objects.</returns>
        [Obsolete("No longer required")]
        public override List<IDomainObject> GetChildrenWithLDAP(DomainQueryConfig config, CancellationToken cancellationToken, string parentPath, DomainContainer.SearchFlags flags = DomainContainer.SearchFlags.None)
        {
            Log.Write("Get Child Objects from AD Container (Parent: {0}, Flags: {1}, Config: {2})", LogCat.Log, parentPath, flags.ToString(), config);

            // A blank parent throws before any bind or query.
            if (String.IsNullOrWhiteSpace(parentPath))
            {
                throw new ArgumentNullException("Parent Path");
            }

            // Filter terms are collected first and then wrapped in an OR. Example:
            // IncludeComputers alone gives
            // (|(objectClass=organizationalUnit)(objectClass=container)(objectClass=computer)).
            string filter = "(objectClass=organizationalUnit)(objectClass=container)";

            // Each flag is tested on its own, so both flags can add terms.
            if ((flags & DomainContainer.SearchFlags.IncludeComputers) == DomainContainer.SearchFlags.IncludeComputers)
            {
                filter += "(objectClass=computer)";
            }
            if ((flags & DomainContainer.SearchFlags.IncludeUsers) == DomainContainer.SearchFlags.IncludeUsers)
            {
                filter += "(objectClass=user)";
            }

            filter = string.Format("(|{0})", filter);

            var result = new List<IDomainObject>();
            try
            {
                using (var dc = new DirectoryEntryConnector(parentPath, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                {
                    // Only these four attributes are requested, and the readers below use nothing
                    // else.
                    using (var searcher = new DirectorySearcher(dc.Entry, filter, new string[] { "objectGUID", "objectClass", "name", "distinguishedName" }))
                    {
                        // OneLevel returns direct children only. Deeper levels come from the
                        // recursion at the end, which runs one query per container.
                        searcher.SearchScope = SearchScope.OneLevel;
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult r in results)
                            {
                                if (r == null || r.Path == null)
                                {
                                    Log.Write("Search result is null.", LogCat.Warning);
                                    continue;
                                }
                                try
                                {
                                    IDomainObject domainObj = null;

                                    // The order of tests matters. AD computer objects also carry
                                    // the user object class, so the computer test must come before
                                    // the user test or computers would be read as users.
                                    // Containers are tested first of all.
                                    if ((r.Properties["objectClass"].Contains("organizationalUnit") ||
                                        r.Properties["objectClass"].Contains("container")))
                                    {
                                        domainObj = new DomainContainer();
                                        ((DomainContainer)domainObj).DistinguishedName = DomainPropertyReader.ReadString(r.Properties, "distinguishedName");
                                        ((DomainContainer)domainObj).Path = ((DomainContainer)domainObj).DistinguishedName;
                                        domainObj.GUID = DomainPropertyReader.ReadGUID(r.Properties, "objectGUID");
                                        domainObj.Name = DomainPropertyReader.ReadString(r.Properties, "name");
                                        Log.Write("Found OU: {0}", LogCat.Log, domainObj.Name);
                                    }
                                    else if (r.Properties["objectClass"].Contains("computer"))
                                    {
                                        domainObj = new DomainComputer
                                        {
                                            GUID = DomainPropertyReader.ReadGUID(r.Properties, "objectGUID"),
                                            Name = DomainPropertyReader.ReadString(r.Properties, "name")
                                        };
                                        Log.Write("Found Computer: {0}", LogCat.Log, domainObj.Name);
                                    }
                                    else if (r.Properties["objectClass"].Contains("user"))
                                    {
                                        domainObj = new DomainUser
                                        {
                                            GUID = DomainPropertyReader.ReadGUID(r.Properties, "objectGUID"),
                                            Name = DomainPropertyReader.ReadString(r.Properties, "name")
                                        };
                                        Log.Write("Found User: {0}", LogCat.Log, domainObj.Name);
                                    }
                                    else
                                    {
                                        Log.Write("Unrecognised object class: {0}", LogCat.Warning, DomainPropertyReader.ReadString(r.Properties, "objectClass"));
                                    }

                                    // An object with no GUID or no name is logged and left out. A
                                    // container whose DN contains CN=System,DC= is dropped, for
                                    // example CN=Policies,CN=System,DC=corp,DC=local, as well as
                                    // the System container itself.
                                    if (domainObj != null)
                                    {
                                        if (String.IsNullOrWhiteSpace(domainObj.GUID))
                                        {
                                            Log.Write("Could not read GUID from domain object {0}. Skipping.", LogCat.Error, r.Path);
                                        }
                                        else if (String.IsNullOrWhiteSpace(domainObj.Name))
                                        {
                                            Log.Write("Could not read Name from domain object {0}. Skipping.", LogCat.Error, r.Path);
                                        }
                                        else if (domainObj is DomainContainer && ((DomainContainer)domainObj).DistinguishedName.IndexOf("CN=System,DC=", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            Log.Write("Ignoring containers under the System container.", LogCat.Log);
                                            continue;
                                        }
                                        else
                                        {
                                            result.Add(domainObj);
                                        }
                                    }
                                }
                                catch (Exception exReadChildObject)
                                {
                                    // A failure on one result is logged, and the remaining results
                                    // are still read.
                                    Log.WriteException("Exception attempting to read child object: {0}.", exReadChildObject, r.Path);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exQuery)
            {
                // A failed bind or search is rethrown with the parent and filter in the message,
                // and any results read so far are lost.
                throw new DomainException(string.Format("Exception child objects of {0}, query: {1}.", parentPath, filter), exQuery);
            }

            // Iterate over sub containers
            if (result != null && result.Count > 0)
            {
                // The recursion starts only after the searcher and connector for this level have
                // been disposed, so each level's own bind is released before going deeper.
                foreach (DomainContainer container in result.OfType<DomainContainer>())
                {
                    // Cancellation stops filling the remaining containers, but the objects found
                    // at this level are still returned.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Log.Write("Operation cancelled.", LogCat.Info);
                        break;
                    }
                    try
                    {
                        container.Children = GetChildrenWithLDAP(config, cancellationToken, container.DistinguishedName, flags);
                    }
                    catch (Exception exRecursiveChildQuery)
                    {
                        Log.WriteException("Exception getting children of container: {0}", exRecursiveChildQuery, container.DistinguishedName);
                        // A failed sub-query leaves that container with null children instead of
                        // failing the whole tree.
                        container.Children = null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Executes query for child containers (including containers under that container)
        /// </summary>
        /// <param name="parentPath">Parent path for which to find children.</param>
        /// <returns>List of child objects.</returns>
        public List<IDomainObject> GetChildContainersWithLDAP(DomainQueryConfig config, CancellationToken cancellationToken, string parentPath)
        {
            Log.Write("Get Child Objects from AD Container (Parent: {0}, Config: {1})", LogCat.Log, parentPath, config);

            // A blank parent throws before any bind or query.
            if (String.IsNullOrWhiteSpace(parentPath))
            {
                throw new ArgumentNullException("Parent Path");
            }

            // Flat list of every accepted container below the parent, turned into a tree at the
            // end.
            var containers = new List<DomainContainer>();
            try
            {
                using (var dc = new DirectoryEntryConnector(parentPath, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                {
                    // The outer AND holds a single term, so this matches the same objects as the
                    // OR alone.
                    var filter = "(&(|(objectClass=organizationalUnit)(objectClass=container)))";
                    using (var searcher = new DirectorySearcher(dc.Entry, filter, new string[] { "objectGUID", "objectClass", "name", "distinguishedName" }))
                    {
                        // One subtree search takes the place of the per-level queries in
                        // GetChildrenWithLDAP. Setting PageSize turns on paged results, so large
                        // directories are not cut off at the server's size limit. The base object
                        // itself is in scope, but it is kept only if it is an OU or container.
                        searcher.SearchScope = SearchScope.Subtree;
                        searcher.PageSize = 1000;
                        using (SearchResultCollection results = searcher.FindAll())
                        {
                            foreach (SearchResult r in results)
                            {
                                if (r == null || r.Path == null)
                                {
                                    Log.Write("Search result is null.", LogCat.Warning);
                                    continue;
                                }
                                try
                                {
                                    DomainContainer domainObj = null;

                                    if ((r.Properties["objectClass"].Contains("organizationalUnit") ||
                                        r.Properties["objectClass"].Contains("container")))
                                    {
                                        domainObj = new DomainContainer
                                        {
                                            DistinguishedName = DomainPropertyReader.ReadString(r.Properties, "distinguishedName")
                                        };
                                        domainObj.Path = domainObj.DistinguishedName;
                                        domainObj.GUID = DomainPropertyReader.ReadGUID(r.Properties, "objectGUID");
                                        domainObj.Name = DomainPropertyReader.ReadString(r.Properties, "name");
                                        domainObj.SetParent();
                                        Log.Write("Found OU: {0} - {1} - {2} - {3}", LogCat.Log, domainObj.Name, domainObj.DistinguishedName, domainObj.GUID, domainObj.ParentDistinguishedName);
                                    }
                                    else
                                    {
                                        Log.Write("Unrecognised object class: {0}", LogCat.Warning, DomainPropertyReader.ReadString(r.Properties, "objectClass"));
                                    }

                                    // Same acceptance rules as GetChildrenWithLDAP. The System
                                    // case here only logs and falls through the chain, with the
                                    // same effect: the container is not added.
                                    if (domainObj != null)
                                    {
                                        if (String.IsNullOrWhiteSpace(domainObj.GUID))
                                        {
                                            Log.Write("Could not read GUID from domain object {0}. Skipping.", LogCat.Error, r.Path);
                                        }
                                        else if (String.IsNullOrWhiteSpace(domainObj.Name))
                                        {
                                            Log.Write("Could not read Name from domain object {0}. Skipping.", LogCat.Error, r.Path);
                                        }
                                        else if (domainObj.DistinguishedName.IndexOf("CN=System,DC=", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            Log.Write("Ignoring containers under the System container.", LogCat.Log);
                                        }
                                        else
                                        {
                                            containers.Add(domainObj);
                                        }
                                    }
                                }
                                catch (Exception exReadChildObject)
                                {
                                    Log.WriteException("Exception attempting to read child object: {0}.", exReadChildObject, r.Path);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exQuery)
            {
                // A failed bind or search is rethrown as DomainException, and
                // GetDirectoryStructure does not catch it.
                throw new DomainException(string.Format("Exception child objects, query: {0}.", parentPath), exQuery);
            }

            // Iterate over sub containers
            if (containers != null && containers.Count > 0)
            {
                // Nesting starts from the parent's DN. Only the containers MakeHierarchical
                // reaches from that parent, directly or through their descendants, appear in the
                // returned list.
                return MakeHierarchical(parentPath, containers, cancellationToken)
                    .Cast<IDomainObject>()
                    .ToList();
            }

            // No containers gives an empty list, not null.
            return new List<IDomainObject>();
        }

        /// <summary>
        /// Recursively construct a hierarchy of container objects
        /// </summary>
        /// <param name="parentPath">Distinguished name of the parent container</param>
        /// <param name="containers">Flat list of all containers found</param>
        /// <param name="cancellationToken">Token used to abort the operation</param>
        /// <returns>Child containers of the parent, with their own children populated</returns>
        private List<DomainContainer> MakeHierarchical(string parentPath, List<DomainContainer> containers, CancellationToken cancellationToken)
        {
            // Each level takes the matches for parentPath from the full flat list, then passes
            // each match's DN back in as the next parent over the same list, so the recursion
            // depth follows the depth of the directory tree.
            var matches = DomainContainer.FindChildren(parentPath, containers);
            
            for (int i = 0; i < matches.Count; i++)
            {
                // On cancellation the remaining matches are returned without their children, so
                // the tree may be only partly filled.
                if (cancellationToken.IsCancellationRequested)
                {
                    Log.Write("Structure to Hierarchy operation cancelled.", LogCat.Info);
                    break;
                }

                var children = MakeHierarchical(matches[i].DistinguishedName, containers, cancellationToken);
                // Children is assigned only when something was found, so leaf containers keep the
                // Children value they were created with.
                if (children != null && children.Count > 0)
                {
                    matches[i].Children = children.Cast<IDomainObject>().ToList();
                }
            }

            return matches;
        }

        /// <summary>
        /// Returns a list of containers that were updated after the most recently recorded date
        /// </summary>
        /// <param name="lastCheck">Time of the last check</param>
        /// <param name="config">Query configuration</param>
        /// <returns>GUIDs of the changed containers</returns>
        public override IReadOnlyList<string> GetChangedOUs(DateTime lastCheck, DomainQueryConfig config)
        {
            // Any failure of the bind or search returns an empty list, which the caller cannot
            // tell apart from no changes at all.
            try
            {
                // Unlike the other queries in this class, the connector gets no path and
                // serverBind set to true.
                using (var dc = new DirectoryEntryConnector(null, config, bypassSSLCheck: false, serverBind: true, checkServer: true))
                {
                    // The time is written as yyyyMMddHHmmss followed by .0Z, the LDAP
                    // generalized-time form. The DateTime is formatted as given, with no
                    // conversion, so the server reads it as UTC. The domain class is included so
                    // that changed domain roots are reported too.
                    using (var searcher = new DirectorySearcher(dc.Entry, string.Format("(&(|(objectClass=domain)(objectClass=organizationalUnit)(objectClass=container))(whenChanged>={0:yyyyMMddHHmmss}.0Z))", lastCheck),
                        new string[] { "objectGUID", "distinguishedName" }))
                    {
                        // A paged subtree search, so every changed object below the bind point is
                        // returned.
                        searcher.SearchScope = SearchScope.Subtree;
                    searcher.PageSize = 1000;
                        using (SearchResultCollection results = searcher.FindAll())
                    {
                        var containers = new List<string>();
                        // Caches each root DN against its enabled flag, so a domain's GUID is
                        // fetched once instead of once per changed object.
                        var roots = new Dictionary<string, bool>();
                        foreach (SearchResult r in results)
                        {
                            try
                            {
                                // Filtering applies only for a non-empty enabled list. A null or
                                // empty list reports changes in every domain.
                                if (config.EnabledDomainGuids != null && config.EnabledDomainGuids.Count > 0)
                                {
                                    // Each result is mapped to the DN of its domain root, and that
                                    // root's objectGUID decides whether the result counts.
                                    var root = DomainHelper.GetRootDistinguishedName(DomainPropertyReader.ReadString(r.Properties, "distinguishedName"));
                                    if (!roots.ContainsKey(root))
                                    {
                                        using (var d2 = new DirectoryEntryConnector(root, config, bypassSSLCheck: false, serverBind: false, checkServer: true))
                                        {
                                            string guid = DomainPropertyReader.ReadGUID(d2.Entry.Properties, "objectGUID");
                                            // A root whose GUID cannot be read is cached as
                                            // disabled, so this and later objects in that domain
                                            // are skipped.
                                            if (string.IsNullOrWhiteSpace(guid))
                                            {
                                                Log.Write("Unable to check domain {0} as its GUID could not be retrieved.", LogCat.Error, d2.Path);
                                                roots.Add(root, false);
                                                continue;
                                            }
                                            else if (config.EnabledDomainGuids.Contains(guid.ToLowerInvariant()))
                                            {
                                                Log.Write("Checked domain {0} and found it is ENABLED for monitoring.", LogCat.Log, d2.Path);
                                                roots.Add(root, true);
                                            }
                                            else
                                            {
                                                Log.Write("Checked domain {0} and found it is DISABLED for monitoring.", LogCat.Log, d2.Path);
                                                roots.Add(root, false);
                                                continue;
                                            }
                                        }
                                    }
                                    else if (roots[root] == false)
                                    {
                                        continue;
                                    }
                                }
                                    // Only the GUID is collected. A result reaches this point when
                                    // no filter applies or its domain is enabled.
                                    containers.Add(DomainPropertyReader.ReadGUID(r.Properties, "objectGUID"));
                                }
                                catch (Exception exContainer)
                                {
                                    // A failure on one result goes only to the debug log, and that
                                    // result is left out.
                                    Log.WriteDebugException("Exception reading container GUID.", exContainer);
                                }
                            }
                        return containers;

                        }
                    }
                }
            }
            catch (Exception exChanges)
            {
                Log.WriteException("Exception getting changed OU list.", exChanges);
                return new List<string>();
            }
        }
    }
}
