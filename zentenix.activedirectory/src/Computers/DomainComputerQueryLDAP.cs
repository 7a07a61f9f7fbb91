using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using zentenix.activedirectory.Containers;
using zentenix.activedirectory.Connections;
using zentenix.activedirectory.LDAP;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security.CNGDPAPI;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// LDAP-backed implementation of the domain computer queries. Every method opens its own
    /// connection per call, so no state is kept between calls and the class can be used from
    /// several threads.
    /// </summary>
    class DomainComputerQueryLDAP : DomainComputerQueryBase
    {
        /// <summary>
        /// Escapes characters that would change the structure of an LDAP filter. Wildcards are kept.
        /// </summary>
        /// <param name="value">The value to insert into a filter.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeFilterValue(string value)
        {
            // Null and empty are returned unchanged, so a null search term reaches string.Format
            // as an empty string and the substring filter "cn=**" then matches every computer.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            StringBuilder builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Only the characters that can close or nest a filter term are escaped. '*' is
                // deliberately left alone so callers can pass wildcards, which means a value
                // containing '*' still matches as a pattern rather than literally.
                switch (c)
                {
                    // The backslash must be escaped too, otherwise an input like "\28" would be
                    // read by the server as an escaped parenthesis instead of four literal
                    // characters.
                    case '\\': builder.Append("\\5c"); break;
                    case '(': builder.Append("\\28"); break;
                    case ')': builder.Append("\\29"); break;
                    // A NUL inside a filter value would end the string early on the server side,
                    // so it is sent as the escaped hex pair instead.
                    case '\0': builder.Append("\\00"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Gets container details for a distinguished name.
        /// </summary>
        /// <param name="computerDN">Distinguished Name of the computer.</param>
        /// <param name="config">Domain Query Configuration.</param>
        private DomainContainer GetContainerDetails(string computerDN, DomainQueryConfig config)
        {
            // Any failure, including a malformed DN, is logged and turned into null, because
            // callers treat the container as optional detail rather than a reason to fail.
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    // Parse the computer's DN into the parent container's DN and then that containers parent DN.
                    // This is it can be searched for and its full details returned.
                    LdapPath adPath = new LdapPath(computerDN, LdapParseFlag.None);
                    // ToString(true) is used for both DNs so they are in the same escaped form the
                    // server expects in a filter and as a search base. For
                    // "CN=PC1,OU=Sales,DC=x,DC=com" the parent is "OU=Sales,DC=x,DC=com" and the
                    // grandparent is "DC=x,DC=com".
                    string parentDN = adPath.Path.GetParent().ToString(true);
                    // The search is rooted at the grandparent with OneLevel scope so that the
                    // parent container is one of its direct children and can be matched by its DN.
                    string grandparentPath = adPath.Path.GetParent().GetParent().ToString(true);

                    SearchRequest searchRequest = new SearchRequest(
                        grandparentPath,
                        string.Format("(&(|(objectCategory=organizationalUnit)(objectCategory=container))(distinguishedName={0}))", EscapeFilterValue(parentDN)),
                        SearchScope.OneLevel,
                        new[] { "objectGUID", "name", "distinguishedName" })
                    {
                        // TimeSpan(0, minutes, 0) means a TimeoutMinutes value of 0 gives a zero
                        // time limit, which LDAP treats as no client-requested limit.
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                        SizeLimit = 1 // optimization
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // A DirectoryOperationException can still carry a partial SearchResponse,
                        // for example when a size or time limit is hit. Taking ex.Response keeps
                        // whatever entries arrived, and the null and empty check below handles the
                        // case where there are none.
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        Log.Write("Failed to find container with DN '{0}' in '{1}'.", LogCat.Trace, parentDN, grandparentPath);
                        return null;
                    }
                    DomainContainer container = new DomainContainer()
                    {
                        Name = DomainPropertyReader.ReadString(response.Entries[0].Attributes, "name"),
                    };
                    // The name attribute may come back with a naming prefix. Only these three
                    // three-character prefixes are stripped, so "OU=Sales" becomes "Sales" and any
                    // other value is left as it is.
                    if (container.Name.StartsWith("OU=", StringComparison.OrdinalIgnoreCase) || container.Name.StartsWith("DC=", StringComparison.OrdinalIgnoreCase) || container.Name.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                    {
                        container.Name = container.Name.Substring(3);
                    }
                    container.GUID = DomainPropertyReader.ReadGUID(response.Entries[0].Attributes, "objectGUID");
                    container.DistinguishedName = DomainPropertyReader.ReadString(response.Entries[0].Attributes, "distinguishedName");
                    container.Path = DomainContainer.DistinguishedNameToPath(container.DistinguishedName);
                    return container;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting container details by LDAP for computer: {0}", ex, computerDN);
                return null;
            }
        }

        /// <summary>
        /// Searches the domain for computers matching the search term.
        /// </summary>
        /// <param name="searchTerm">The search term.</param>
        /// <param name="includeDescription">True to search password description in addition to computer name.</param>
        /// <param name="includeLAPSStatus">True to include flags denoting if MS LAPS passwords are set for the computers.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns></returns>
        public override List<DomainComputer> SearchForComputers(string searchTerm, bool includeDescription, bool includeLAPSStatus, DomainQueryConfig config)
        {
            // If no domains been discovered to query, query the root.
            IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(config); // don't force refresh

            // With no cached domains there is nothing to search, so an empty list is returned
            // rather than null, keeping callers free of null checks.
            if (domains == null || domains.Count == 0)
            {
                Log.Write("No distinguished names could be found for any domains.", LogCat.Error);
                return new List<DomainComputer>();
            }

            // Build a list of one or more Entry Points being Distinguished Names of forests that should be searched.
            List<string> entryPoints = new List<string>();

            // A configured entry point takes priority over the domain list, so exactly one search
            // runs even when several domains are known.
            if (!string.IsNullOrWhiteSpace(config.EntryPoint))
            {
                // Always use the configured Entry Point.
                entryPoints.Add(config.EntryPoint);
            }
            else
            {
                // Search all domains if no specific entry point has been set.
                foreach (var domain in domains)
                {
                    entryPoints.Add(domain.DistinguishedName);
                }
            }

            // ConcurrentBag is required because the parallel workers below add to the same
            // collection at the same time. Its ordering is undefined, so the returned list has no
            // stable order.
            ConcurrentBag<DomainComputer> computerList = new ConcurrentBag<DomainComputer>();
            // At most four entry points are searched at once, each on its own connection, which
            // limits how many simultaneous connections go to the directory.
            ParallelOptions options = new ParallelOptions()
            {
                MaxDegreeOfParallelism = DomainComputer.MAX_PARALLELISM
            };
            // Each entry point gets its own try/catch so that one failing domain only logs an
            // error and the remaining domains still contribute results.
            Parallel.ForEach(entryPoints, options, (entryPoint) =>
            {
                try
                {
                    Log.Write("Searching from EntryPoint {0}....", LogCat.Debug, entryPoint);
                    // Search for objects matching the search term.
                    using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                    {
                        string filter = string.Format("(&(objectClass=computer)(cn=*{0}*))", EscapeFilterValue(searchTerm));
                        if (includeDescription)
                        {
                            // When descriptions are included, the same escaped term is substituted
                            // into both branches of the OR, so a match on either the name or the
                            // description is enough.
                            filter = string.Format("(&(objectClass=computer)(|(cn=*{0}*)(description=*{0}*)))", EscapeFilterValue(searchTerm));
                        }
                        SearchRequest searchRequest = new SearchRequest(
                            entryPoint,                                 // root LDAP path
                            filter,                                     // filter
                            SearchScope.Subtree,                        // recurse all sub containers
                            new[]
                            {
                                "objectGUID", "name", "distinguishedName", "description",
                                "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime",
                                "msLAPS-EncryptedPassword", "msLAPS-Password", "msLAPS-PasswordExpirationTime",
                                "parentGUID"
                            })
                        {
                            // SizeLimit is applied per entry point, so with several domains the
                            // combined result can grow to MaxResults times the number of entry
                            // points.
                            TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                            SizeLimit = config.MaxResults
                        };
                        SearchResponse response = null;
                        try
                        {
                            response = ldapConn.SendSearchRequest(searchRequest);
                        }
                        catch (DirectoryOperationException ex)
                        {
                            // The server returns a size-limit error once MaxResults is reached,
                            // and the entries collected up to that point are kept from
                            // ex.Response.
                            response = (SearchResponse)ex.Response;
                        }
                        if (response == null || response.Entries == null || response.Entries.Count == 0)
                        {
                            Log.Write("Failed to find computer with search term '{0}' in Entry Point {1}.", LogCat.Trace, searchTerm, entryPoint);
                            return;
                        }
                        for (int i = 0; i < response.Entries.Count; i++)
                        {
                            SearchResultEntry result = response.Entries[i];
                            // Entries without a DN or a name cannot be shown or looked up later,
                            // so they are skipped and only logged at trace level.
                            if (result == null || result.DistinguishedName == null)
                            {
                                Log.Write("Search result is null ({0}).", LogCat.Trace, searchTerm); continue;
                            }
                            if (!DomainPropertyReader.AttributeIsSet(result.Attributes, "name", true))
                            {
                                Log.Write("Invalid search result (no name) ({0}).", LogCat.Trace, searchTerm); continue;
                            }
                            // A failure while reading one entry drops only that computer, and the
                            // remaining entries are still processed.
                            try
                            {
                                DomainComputer computer = new DomainComputer()
                                {
                                    GUID = DomainPropertyReader.ReadGUID(result.Attributes, "objectGUID"),
                                    Name = DomainPropertyReader.ReadString(result.Attributes, "name"),
                                    Description = DomainPropertyReader.ReadString(result.Attributes, "description"),
                                    DistinguishedName = DomainPropertyReader.ReadString(result.Attributes, "distinguishedName"),
                                };
                                // The container is built from the computer's DN and its parentGUID
                                // attribute instead of a separate lookup, which avoids an extra
                                // query for every result.
                                computer.Container = new DomainContainer();
                                computer.Container.DistinguishedName = DomainHelper.GetParentDistinguishedName(computer.DistinguishedName);
                                computer.Container.Name = DomainHelper.GetNameFromDistinguishedName(computer.Container.DistinguishedName);
                                computer.Container.GUID = DomainPropertyReader.ReadGUID(result.Attributes, "parentGUID");
                                computer.Container.Path = DomainContainer.DistinguishedNameToPath(computer.Container.DistinguishedName);

                                if (includeLAPSStatus)
                                {
                                    // PasswordSet and PasswordExpired are only meaningful when
                                    // includeLAPSStatus is true. Otherwise they keep the
                                    // DomainComputer defaults.
                                    computer.PasswordSet = false;
                                    computer.PasswordExpired = false;
                                    // Any of the three password attributes counts as set, whether
                                    // it is encrypted Windows LAPS, plain Windows LAPS or legacy
                                    // LAPS.
                                    if (DomainPropertyReader.AttributeIsSet(result.Attributes, "msLAPS-EncryptedPassword", true) ||
                                        DomainPropertyReader.AttributeIsSet(result.Attributes, "msLAPS-Password", true) ||
                                        DomainPropertyReader.AttributeIsSet(result.Attributes, "ms-Mcs-AdmPwd", true))
                                    {
                                        // Password is Set. Check if it is expired via the Expiration Time.
                                        computer.PasswordSet = true;

                                        long expirationFileTime = 0;
                                        // The Windows LAPS expiry is preferred, and the legacy
                                        // expiry is only read when the new one is absent.
                                        if (DomainPropertyReader.AttributeIsSet(result.Attributes, "msLAPS-PasswordExpirationTime", true))
                                        {
                                            expirationFileTime = DomainPropertyReader.ReadInt64(result.Attributes, "msLAPS-PasswordExpirationTime");
                                        }
                                        else if (DomainPropertyReader.AttributeIsSet(result.Attributes, "ms-Mcs-AdmPwdExpirationTime", true))
                                        {
                                            expirationFileTime = DomainPropertyReader.ReadInt64(result.Attributes, "ms-Mcs-AdmPwdExpirationTime");
                                        }
                                        try
                                        {
                                            // An expiry of 0, meaning missing, never marks the
                                            // password as expired. Parse or range errors from a
                                            // malformed value are swallowed, which also leaves the
                                            // password as not expired.
                                            if (expirationFileTime > 0 && DomainPropertyReader.PasswordExpiryToDateTime(expirationFileTime) < DateTime.UtcNow)
                                            {
                                                computer.PasswordExpired = true;
                                            }
                                        }
                                        catch (FormatException) { }
                                        catch (InvalidCastException) { }
                                        catch (OverflowException) { }
                                    }
                                }
                                computerList.Add(computer);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteDebugException("Exception reading computer properties when during search for computer: {0}.", ex, result.DistinguishedName);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception searching for computers with LDAP on entry point: {0}.", ex, entryPoint);
                }
            });
            // Distinct uses DomainComputer's equality, so the same object found through
            // overlapping entry points is reported once only if that type defines value equality.
            return computerList.Distinct().ToList();
        }

        /// <summary>
        /// Gets the computers within the container with the specified distinguished name.
        /// </summary>
        /// <param name="distinguishedName">Distinguished Name of the container.</param>
        /// <param name="start">The number of the record for the result set to start at.</param>
        /// <param name="limit">The maximum number of results to return. V10 enforces server side restrictions so this is only used for paging purposes. V9 uses this as a search limit (required)</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <param name="approximateTotal">Approximate total number of results in the organizational unit if available, otherwise zero.</param>
        /// <returns></returns>
        public override IReadOnlyList<DomainComputer> GetComputersForContainerByPath(string distinguishedName, int start, int limit, DomainQueryConfig config, out int approximateTotal)
        {
            Log.Write("Getting Computers for Container by Path (LDAP): {0}, {1}, {2}, {3}", LogCat.Debug, distinguishedName, start, limit, config);
            // The out parameter is set first so it is 0 on every exit path, including the
            // exception path.
            approximateTotal = 0;

            // Create list of computers to return.
            List<DomainComputer> computerList = new List<DomainComputer>();
            try
            {
                // Search for objects matching the search term.
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(distinguishedName, true),  // root LDAP path
                        "(objectClass=computer)",                                           // filter
                        SearchScope.OneLevel,                                               // just this OU
                        new[] {
                            "objectGUID", "name", "description",
                            "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime",
                            "msLAPS-EncryptedPassword", "msLAPS-Password", "msLAPS-PasswordExpirationTime"
                        })
                    {
                        // A size limit of 0 requests no client limit, so the whole container is
                        // fetched and paging is done in memory below.
                        SizeLimit = 0,  // limitation set by server dwMaxReceiveBuffer value
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        Log.Write("No Computers found.", LogCat.Debug);
                        return new List<DomainComputer>();
                    }
                    // The count is the number of entries actually received, so it is "approximate"
                    // when the server truncated the result.
                    approximateTotal = response.Entries.Count;
                    // AdjustStartLimit is relied on to clamp start and limit to the entry count.
                    // The loop below indexes Entries directly and would go out of range without
                    // that clamp.
                    AdjustStartLimit(response.Entries.Count, ref start, ref limit);
                    for (int i = start; i < start + limit; i++)
                    {
                        if (response.Entries[i] == null || response.Entries[i].DistinguishedName == null) { continue; }
                        try
                        {
                            DomainComputer result = new DomainComputer()
                            {
                                GUID = DomainPropertyReader.ReadGUID(response.Entries[i].Attributes, "objectGUID"),
                                Name = DomainPropertyReader.ReadString(response.Entries[i].Attributes, "name"),
                                Description = DomainPropertyReader.AttributeIsSet(response.Entries[i].Attributes, "description", false) ? DomainPropertyReader.ReadString(response.Entries[i].Attributes, "description") : null,
                                PasswordSet = false,
                                PasswordExpired = false
                            };
                            // Work out password set and expiry states.
                            DomainPropertyReader.LAPSPasswordState passwordState = DomainPropertyReader.CheckIfLAPSPasswordHasExpiredAndLogErrors(response.Entries[i].Attributes, response.Entries[i].DistinguishedName);
                            // The three states map to the two flags. NotSet leaves PasswordExpired
                            // at its initial false.
                            switch (passwordState)
                            {
                                case DomainPropertyReader.LAPSPasswordState.NotSet:
                                    result.PasswordSet = false;
                                    break;
                                case DomainPropertyReader.LAPSPasswordState.Set:
                                    result.PasswordSet = true;
                                    result.PasswordExpired = false;
                                    break;
                                case DomainPropertyReader.LAPSPasswordState.Expired:
                                    result.PasswordSet = true;
                                    result.PasswordExpired = true;
                                    break;
                            }
                            computerList.Add(result);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteDebugException("Exception reading properties of computer in container: {0}", ex, response.Entries[i].DistinguishedName);
                            // A computer whose properties cannot be read is left out completely
                            // rather than added with partial data.
                            continue; // don't return basic results, just carry on with the next item.
                        }
                    }
                }
                // Return list of matching computers.
                return computerList;
            }
            catch (Exception ex)
            {
                // The original exception is wrapped with the container DN so callers get one
                // exception type with context, unlike the search method, which swallows errors.
                throw new DomainException("Exception getting AD computer objects for path: " + distinguishedName, ex);
            }
        }

        /// <summary>
        /// Gets the name and distinguished name of a computer with the specified computer GUID.
        /// </summary>
        /// <param name="computerGUID">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="computerName">Receives the name of the computer with the computer GUID.</param>
        /// <param name="computerDistinguishedName">Receives the distinguished name of the computer with the computer GUID.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if a computer with the specified ComputerID with the specified identity was found.</returns>
        public override bool GetComputerDetailsByGUID(string computerGUID, string containerDN, out string computerName, out string computerDistinguishedName, DomainQueryConfig config)
        {
            computerName = null;
            computerDistinguishedName = null;
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    // The GUID is converted to the escaped byte form that objectGUID filters need,
                    // so it is not passed through EscapeFilterValue a second time.
                    string guid = DomainHelper.GuidToLDAPQueryGuid(computerGUID);
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(containerDN, true),                          // root LDAP path
                        string.Format("(&(objectClass=computer)(objectGuid={0}))", guid),   // filter (guid is already in format valid for LDAP)
                        SearchScope.OneLevel,                                               // Non-Recursive
                        new[] { "name", "distinguishedName" })
                    {
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return false;
                    }
                    computerName = DomainPropertyReader.ReadString(response.Entries[0].Attributes, "name");
                    computerDistinguishedName = DomainPropertyReader.ReadString(response.Entries[0].Attributes, "distinguishedName");
                }
                // This returns true whenever an entry was found, even if name or distinguishedName
                // read back as null.
                return true;
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerGUID, ex);
            }
        }

        /// <summary>
        /// Gets the name, GUID and parent container of a computer with the specified distinguished name.
        /// </summary>
        /// <param name="computerDN">Distinguished Name of the computer.</param>
        /// <param name="computerName">Receives the name of the computer.</param>
        /// <param name="computerGuid">Receives the GUID of the computer.</param>
        /// <param name="containerDistinguishedName">Receives the distinguished name of the computer's parent container.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if the computer was found.</returns>
        public override bool GetComputerDetailsByDistinguishedName(string computerDN, out string computerName, out string computerGuid, out string containerDistinguishedName, DomainQueryConfig config)
        {
            computerName = null;
            computerGuid = null;
            containerDistinguishedName = null;
            try
            {
                // The parent DN is derived locally and returned even when the search then finds
                // nothing, so the out value may be non-null on a false result.
                containerDistinguishedName = DomainHelper.GetParentDistinguishedName(computerDN);
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(containerDistinguishedName, true),        // root LDAP path
                        string.Format("(&(objectClass=computer)(distinguishedName={0}))", EscapeFilterValue(computerDN)),   // filter
                        SearchScope.OneLevel,                                                               // Non-Recursive
                        new[] { "name", "objectGUID" })
                    {
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return false;
                    }
                    computerName = DomainPropertyReader.ReadString(response.Entries[0].Attributes, "name");
                    computerGuid = DomainPropertyReader.ReadGUID(response.Entries[0].Attributes, "objectGUID");
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerDN, ex);
            }
        }

        /// <summary>
        /// Gets the full details of a computer with the specified computer identity.
        /// </summary>
        /// <param name="computerGUID">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>DomainComputer with the specified computer identity.</returns>
        public override DomainComputer GetComputerFullDetailsByGUID(string computerGUID, string containerDN, DomainQueryConfig config)
        {
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    string guid = DomainHelper.GuidToLDAPQueryGuid(computerGUID);
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(containerDN, true),                          // root LDAP path
                        string.Format("(&(objectClass=computer)(objectGuid={0}))", guid),   // filter (guid is already in format valid for LDAP)
                        SearchScope.OneLevel,                                               // Non-Recursive
                        new[] {
                            "name", "distinguishedName", "objectGUID", "description",
                            "dNSHostName", "lastLogoff", "lastLogon", "location", "logonCount",
                            "managedBy", "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime", "objectSid",
                            "operatingSystem",
                            "msLAPS-EncryptedPassword", "msLAPS-Password", "msLAPS-PasswordExpirationTime",
                            "operatingSystemVersion", "servicePrincipalName",
                            "whenChanged", "whenCreated"
                        })
                    {
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return null;
                    }
                    SearchResultEntry entry = response.Entries[0];
                    DomainComputer computer = new DomainComputer()
                    {
                        Name = DomainPropertyReader.ReadString(entry.Attributes, "name"),
                        DistinguishedName = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName"),
                        Description = DomainPropertyReader.ReadString(entry.Attributes, "description"),
                        GUID = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID"),
                        DNSHostName = DomainPropertyReader.ReadString(entry.Attributes, "dNSHostName"),
                        LastLogoff = DomainPropertyReader.ReadDateTime(entry.Attributes, "lastLogoff"),
                        LastLogon = DomainPropertyReader.ReadDateTime(entry.Attributes, "lastLogon"),
                        LogonCount = DomainPropertyReader.ReadInt32(entry.Attributes, "logonCount"),
                        Location = DomainPropertyReader.ReadString(entry.Attributes, "location"),
                        ManagedBy = DomainPropertyReader.ReadString(entry.Attributes, "managedBy"),
                        OperatingSystem = DomainPropertyReader.ReadString(entry.Attributes, "operatingSystem"),
                        OperatingSystemVersion = DomainPropertyReader.ReadString(entry.Attributes, "operatingSystemVersion"),
                        WhenChanged = DomainPropertyReader.ReadDateTime(entry.Attributes, "whenChanged"),
                        WhenCreated = DomainPropertyReader.ReadDateTime(entry.Attributes, "whenCreated"),
                    };
                    // Multi-valued SPNs are expected back from ReadString as a single
                    // ';'-separated string. The split drops empty parts and trims each name.
                    string serviceNames = DomainPropertyReader.ReadString(entry.Attributes, "servicePrincipalName");
                    if (!string.IsNullOrWhiteSpace(serviceNames))
                    {
                        // ServicePrincipalNames stays unset when the attribute is missing or
                        // blank.
                        computer.ServicePrincipalNames = serviceNames.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
                    }
                    computer.PasswordSet = false;
                    computer.PasswordExpired = false;

                    // Retrieve expiry time from new or legacy attribute.
                    computer.PasswordExpiryDate = DomainPropertyReader.ReadDateTime(entry.Attributes, "msLAPS-PasswordExpirationTime");
                    // The Windows LAPS expiry is used first and the legacy one is the fallback,
                    // matching the order used in the other methods.
                    if (!computer.PasswordExpiryDate.HasValue)
                    {
                        computer.PasswordExpiryDate = DomainPropertyReader.ReadDateTime(entry.Attributes, "ms-Mcs-AdmPwdExpirationTime");
                    }

                    // Work out password set and expiry states.
                    DomainPropertyReader.LAPSPasswordState passwordState = DomainPropertyReader.CheckIfLAPSPasswordHasExpiredAndLogErrors(entry.Attributes, entry.DistinguishedName);
                    switch (passwordState)
                    {
                        case DomainPropertyReader.LAPSPasswordState.NotSet:
                            computer.PasswordSet = false;
                            break;
                        case DomainPropertyReader.LAPSPasswordState.Set:
                            computer.PasswordSet = true;
                            computer.PasswordExpired = false;
                            break;
                        case DomainPropertyReader.LAPSPasswordState.Expired:
                            computer.PasswordSet = true;
                            computer.PasswordExpired = true;
                            break;
                    }
                    return computer;
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerGUID, ex);
            }
        }

        /// <summary>
        /// Gets the distinguished name of a computer with the specified computer GUID.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="distinguishedName">Receives the distinguished name of the computer with the computer GUID.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if a computer with the specified identity was found and its distinguished name was read, otherwise false.</returns>
        public override bool GetComputerDistinguishedNameByPath(string computerGuid, string containerDN, out string distinguishedName, DomainQueryConfig config)
        {
            distinguishedName = null;
            // Only whether a password is configured is logged, never the password itself.
            Log.Write("Attempting to use LDAP to get distinguished name for computer '{0}' in container '{1}'. Using Password: {2}", LogCat.Trace, computerGuid, containerDN, string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    string guid = DomainHelper.GuidToLDAPQueryGuid(computerGuid);
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(containerDN, true),                          // root LDAP path
                        string.Format("(&(objectClass=computer)(objectGuid={0}))", guid),   // filter (guid is already in format valid for LDAP)
                        SearchScope.OneLevel,                                           // Non-Recursive
                        new[] { "distinguishedName" })
                    {
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return false;
                    }
                    SearchResultEntry entry = response.Entries[0];
                    distinguishedName = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName");
                    // A found entry with a blank DN is treated as not found, because the DN is
                    // needed as the search base for the BitLocker queries.
                    if (string.IsNullOrWhiteSpace(distinguishedName))
                    {
                        Log.Write("Distinguished Name not found for computer with GUID {0}.", LogCat.Error, computerGuid);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer distinguished name: " + computerGuid, ex);
            }
        }

        /// <summary>
        /// Gets the most recent Bitlocker recovery key defined in the computer's object.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="recoveryKey">Receives the recovery key..</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if a recovery key was found, otherwise false.</returns>
        public override bool GetComputerBitlockerRecoveryKeyByPath(string computerGuid, string containerDN, out string recoveryKey, DomainQueryConfig config)
        {
            recoveryKey = null;
            Log.Write("Attempting to use LDAP to get Bitlocker Recovery Key for computer '{0}' in container '{1}'. Using Password: {2}", LogCat.Trace, computerGuid, containerDN, string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");
            try
            {
                string computerDn = null;
                // The computer's DN is resolved first because BitLocker recovery objects are
                // stored as children of the computer object and are searched one level beneath it.
                if (!GetComputerDistinguishedNameByPath(computerGuid, containerDN, out computerDn, config))
                {
                    return false; // error message logged above
                }
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(computerDn, true),                          // root LDAP path
                        string.Format("(objectClass=msFVE-RecoveryInformation)"),   // filter
                        SearchScope.OneLevel,                                           // Non-Recursive
                        new[] { "msFVE-RecoveryPassword" })
                    {
                        // With SizeLimit 1 the sort control below makes the entry returned the
                        // most recently changed one.
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    searchRequest.Controls.Add(new SortRequestControl("whenChanged", true));
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        Log.Write("Bitlocker Recovery Information entry not found or OVERLAPS does not have permission to read it.", LogCat.Error);
                        return false;
                    }
                    SearchResultEntry entry = response.Entries[0];
                    recoveryKey = DomainPropertyReader.ReadString(entry.Attributes, "msFVE-RecoveryPassword");
                    if (string.IsNullOrWhiteSpace(recoveryKey))
                    {
                        Log.Write("Bitlocker Recovery Key not found or could not be read for computer with GUID {0}.", LogCat.Error, computerGuid);
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerGuid, ex);
            }
        }

        /// <summary>
        /// Gets the bitlocker recovery information stored under the computer AD account object.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="maxResults">The maximum number of records to return.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>The recovery information found for the computer, or null if none was found.</returns>
        public override BitlockerRecoveryInformation GetComputerBitlockerRecoveryInformationByPath(string computerGuid, string containerDN, int maxResults, DomainQueryConfig config)
        {
            Log.Write("Attempting to use LDAP to get Bitlocker Recovery Key for computer '{0}' in container '{1}'. Using Password: {2}", LogCat.Trace, computerGuid, containerDN, string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");
            try
            {
                string computerDn = null;
                if (!GetComputerDistinguishedNameByPath(computerGuid, containerDN, out computerDn, config))
                {
                    return null;
                }
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(computerDn, true),                          // root LDAP path
                        "(objectClass=msFVE-RecoveryInformation)",                          // filter
                        SearchScope.OneLevel,                                           // Non-Recursive
                        new[] { "msFVE-RecoveryPassword", "msFVE-RecoveryGuid",
                                "msFVE-VolumeGuid", "whenCreated", "whenChanged" })
                    {
                        // Asking for one more entry than maxResults lets a caller tell that more
                        // entries exist, for example a limit of 5 receiving 6. The extra entry is
                        // still added to the result here.
                        SizeLimit = maxResults + 1,  // we need to be able to figure out if we hit the limit, so add 1.
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    // LDAP query controls apply no matter which method is used.
                    searchRequest.Controls.Add(new SortRequestControl("whenChanged", true));

                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        // There might be one or multliple results, so attempt to get any partial results.
                        Log.WriteException("Exception getting Bitlocker recover information from {0}. Attempting to get partial results.", ex, computerDn);
                        // Partial results are still used when the sort or the size limit raises an
                        // error.
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        Log.Write("Bitlocker Recovery Information entry not found or OVERLAPS does not have permission to read it.", LogCat.Error);
                        return null;
                    }
                    BitlockerRecoveryInformation recoveryInformation = new BitlockerRecoveryInformation();
                    foreach (SearchResultEntry entry in response.Entries)
                    {
                        try
                        {
                            BitlockerRecoveryInformationData tempInfo = new BitlockerRecoveryInformationData();
                            tempInfo.RecoveryGuid = DomainPropertyReader.ReadGUID(entry.Attributes, "msFVE-RecoveryGuid");
                            tempInfo.VolumeGuid = DomainPropertyReader.ReadGUID(entry.Attributes, "msFVE-VolumeGuid");
                            tempInfo.RecoveryPassword = DomainPropertyReader.ReadString(entry.Attributes, "msFVE-RecoveryPassword");
                            tempInfo.WhenCreated = DomainPropertyReader.ReadDateTime(entry.Attributes, "whenCreated");
                            tempInfo.WhenChanged = DomainPropertyReader.ReadDateTime(entry.Attributes, "whenChanged");
                            // Entries whose recovery password is blank, typically because it could
                            // not be read, are left out, so the returned object can be empty but
                            // never null once an entry was found.
                            if (!string.IsNullOrWhiteSpace(tempInfo.RecoveryPassword))
                            {
                                recoveryInformation.Add(tempInfo);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception reading Bitlocker recovery information from {0}.", ex, computerDn);
                        }
                    }
                    return recoveryInformation;
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerGuid, ex);
            }
        }

        /// <summary>
        /// Gets the LAPS password from LDAP for the specified computer.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="containerDN">Distinguished Name of the Computer's parent container.</param>
        /// <param name="hostname">Receives the hostname of the computer the password is for. It's not validated if this is the expected hostname in this method.</param>
        /// <param name="accountName">Receives the local account name (may be blank for legacy passwords).</param>
        /// <param name="lapsPassword">Receives the LAPS password, or null if there was an error retrieving it.</param>
        /// <param name="expiry">Receives the password expiry time.</param>
        /// <param name="source">Receives the source of the password as defined in the enum.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if a computer with the specified ComputerID with the specified identity was found, otherwise false.</returns>
        public override bool GetComputerLAPSPasswordAndExpiryByPath(string computerGuid, string containerDN, out string hostname, out string accountName, out string lapsPassword, out DateTime expiry, out PasswordSource source, DomainQueryConfig config)
        {
            // All out values are set before the search so that a false return or an exception
            // still leaves them at defined defaults. Source stays NotApplicable unless a password
            // is actually read.
            hostname = null;
            accountName = null;
            lapsPassword = null;
            expiry = DateTime.MinValue;
            source = PasswordSource.NotApplicable;

            Log.Write("Attempting to use LDAP to get password for computer '{0}' in container '{1}'. Using Password: {2}", LogCat.Trace, computerGuid, containerDN, string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    string guid = DomainHelper.GuidToLDAPQueryGuid(computerGuid);
                    SearchRequest searchRequest = new SearchRequest(
                        LdapPath.ParseAndFormatDistinguishedName(containerDN, true),                                       // root LDAP path
                        string.Format("(&(objectClass=computer)(objectGuid={0}))", guid),                                   // filter (guid is already in format valid for LDAP)
                        SearchScope.OneLevel,                                                                               // Non-Recursive
                        new[] { "name", "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime",
                                "msLAPS-EncryptedPassword", "msLAPS-Password", "msLAPS-PasswordExpirationTime"
                        })
                    {
                        SizeLimit = 1, // optimization
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0)
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return false;
                    }
                    SearchResultEntry entry = response.Entries[0];
                    hostname = DomainPropertyReader.ReadString(entry.Attributes, "name");

                    // Get password from unencrypted attributes or decrypt if encrypted attribute is set.
                    byte[] encryptedPassword = DomainPropertyReader.ReadByteArray(entry.Attributes, "msLAPS-EncryptedPassword");
                    // An encrypted password takes priority. The plain Windows LAPS attribute and
                    // then the legacy attribute are only read when no encrypted value exists.
                    if (encryptedPassword == null)
                    {
                        // Unencrypted
                        lapsPassword = DomainPropertyReader.ReadString(entry.Attributes, "msLAPS-Password");
                        if (string.IsNullOrWhiteSpace(lapsPassword))
                        {
                            // Legacy LAPS attribute
                            lapsPassword = DomainPropertyReader.ReadString(entry.Attributes, "ms-Mcs-AdmPwd");
                            // The source is set to legacy even when ms-Mcs-AdmPwd is also empty,
                            // so the source alone does not show that a password was found.
                            source = PasswordSource.LegacyLAPS;
                        }
                        else
                        {
                            // JSON - parse for password
                            string account;
                            string expiryTime;
                            string password;
                            // Windows LAPS stores a JSON document holding the account, the
                            // password and an update time. Only the account and the password are
                            // used. The raw JSON remains in lapsPassword if parsing fails.
                            if (DomainPropertyReader.ParseJSONPassword(lapsPassword, out account, out expiryTime, out password))
                            {
                                accountName = account;
                                lapsPassword = password;
                                source = PasswordSource.WindowsLAPS;
                            }
                            else
                            {
                                Log.Write("Failed to parse unencrypted MS LAPS Password from JSON.", LogCat.Error);
                            }
                        }
                    }
                    else
                    {
                        // Encrypted
                        try
                        {
                            // The decrypted bytes are decoded as UTF-16 below, and the result is
                            // JSON in the same form as the plain attribute.
                            byte[] decryptedBytes = NCrypt.UnProtectData(encryptedPassword, true); // note that we are assuming here that the password is stored as UTF16.
                            if (decryptedBytes != null)
                            {
                                lapsPassword = Encoding.Unicode.GetString(decryptedBytes);

                                // JSON - parse for password if there is a password.
                                if (!string.IsNullOrWhiteSpace(lapsPassword))
                                {
                                    string account;
                                    string expiryTime;
                                    string password;
                                    if (DomainPropertyReader.ParseJSONPassword(lapsPassword, out account, out expiryTime, out password))
                                    {
                                        accountName = account;
                                        lapsPassword = password;
                                        source = PasswordSource.WindowsLAPSEncrypted;
                                    }
                                    else
                                    {
                                        Log.Write("Failed to parse encrypted MS LAPS Password from JSON.", LogCat.Error);
                                    }
                                }
                                // Dropping the reference does not clear the bytes in memory. It
                                // only ends this method's use of the array.
                                decryptedBytes = null;
                            }
                            else
                            {
                                Log.Write("Failed to decrypt MS LAPS Password - does the OVERLAPS account have permission?", LogCat.Error);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Failed to decrypt MS LAPS Password - does the OVERLAPS account have permission?", ex);
                            // After a decryption failure the password is forced to null so that no
                            // partial value is returned.
                            lapsPassword = null;
                        }
                    }

                    // Password Expiry
                    // Retrieve expiry time from new or legacy attribute.
                    DateTime? expiryDateTime = DomainPropertyReader.ReadDateTime(entry.Attributes, "msLAPS-PasswordExpirationTime");
                    if (!expiryDateTime.HasValue)
                    {
                        expiryDateTime = DomainPropertyReader.ReadDateTime(entry.Attributes, "ms-Mcs-AdmPwdExpirationTime");
                    }
                    if (expiryDateTime.HasValue)
                    {
                        expiry = expiryDateTime.Value;
                    }

                    // The method still returns true when the computer exists but no password could
                    // be read. Callers have to check lapsPassword rather than the return value.
                    if (!string.IsNullOrWhiteSpace(hostname) && string.IsNullOrWhiteSpace(lapsPassword))
                    {
                        // Return true as the search details were correct but the user does not have access to the password
                        Log.Write("LAPS password not found for {0}. Either it isn't set (check for the ms-Mcs-AdmPwd property on the computer object in Active Directory) or OVERLAPS doesn't have permission to read the property.", LogCat.Error, hostname);
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting AD computer details: " + computerGuid, ex);
            }
        }

        /// <summary>
        /// Gets a list of computers managed by the specified user.
        /// </summary>
        /// <param name="userDistinguishedName">Distinguished Name of the User to get managed computers for.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>List of Computers the user manages in the domain.</returns>
        public override IReadOnlyList<DomainComputer> GetComputersManagedByUser(string userDistinguishedName, DomainQueryConfig config)
        {
            // Create list of computers to return.
            List<DomainComputer> computerList = new List<DomainComputer>();
            try
            {
                // Search for objects matching the search term.
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        DomainHelper.GetRootDomainDistinguishedName(config, false),    // root LDAP path
                        string.Format("(&(objectClass=computer)(managedBy={0}))", EscapeFilterValue(userDistinguishedName)),   // filter
                        SearchScope.Subtree, // recurse all sub containers
                        new[] {
                            "objectGUID", "name", "distinguishedName", "description",
                            "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime",
                            "msLAPS-EncryptedPassword", "msLAPS-Password", "msLAPS-PasswordExpirationTime"
                        })
                    {
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                        SizeLimit = config.MaxResults
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        // No results.
                        return new List<DomainComputer>();
                    }
                    // Return list of matching computers.
                    foreach (SearchResultEntry result in response.Entries)
                    {
                        // Both distinguishedName and objectGUID are required because every result
                        // is identified by GUID and its container is looked up from the DN.
                        if (result == null || result.DistinguishedName == null || result.Attributes == null || !result.Attributes.Contains("distinguishedName") || result.Attributes["distinguishedName"].Count == 0 || !result.Attributes.Contains("objectGUID") || result.Attributes["objectGUID"].Count == 0) { continue; }
                        try
                        {
                            DomainComputer computerInfo = new DomainComputer()
                            {
                                GUID = DomainPropertyReader.ReadGUID(result.Attributes, "objectGUID"),
                                Name = DomainPropertyReader.ReadString(result.Attributes, "name"),
                                DistinguishedName = DomainPropertyReader.ReadString(result.Attributes, "distinguishedName"),
                            };
                            if (result.Attributes.Contains("description") && result.Attributes["description"].Count > 0)
                            {
                                computerInfo.Description = DomainPropertyReader.ReadString(result.Attributes, "description");
                            }
                            computerInfo.PasswordSet = false;
                            computerInfo.PasswordExpired = false;
                            // This runs one extra LDAP query per computer, so the cost grows with
                            // the number of managed machines. A null container is accepted when
                            // the lookup fails.
                            computerInfo.Container = GetContainerDetails(computerInfo.DistinguishedName, config);

                            // Work out password set and expiry states.
                            DomainPropertyReader.LAPSPasswordState passwordState = DomainPropertyReader.CheckIfLAPSPasswordHasExpiredAndLogErrors(result.Attributes, result.DistinguishedName);
                            switch (passwordState)
                            {
                                case DomainPropertyReader.LAPSPasswordState.NotSet:
                                    computerInfo.PasswordSet = false;
                                    break;
                                case DomainPropertyReader.LAPSPasswordState.Set:
                                    computerInfo.PasswordSet = true;
                                    computerInfo.PasswordExpired = false;
                                    break;
                                case DomainPropertyReader.LAPSPasswordState.Expired:
                                    computerInfo.PasswordSet = true;
                                    computerInfo.PasswordExpired = true;
                                    break;
                            }
                            computerList.Add(computerInfo);
                        }
                        catch (Exception ex)
                        {
                            Log.WriteDebugException("Exception reading properties for computer managed by user: {0}.", ex, result.DistinguishedName);
                        }
                    }
                }
                // Return list of matching computers.
                return computerList;
            }
            catch (Exception ex)
            {
                // Errors here give an empty list instead of an exception, so "manages nothing" and
                // "query failed" look the same to callers.
                Log.WriteException("Exception getting computers Managed By user '{0}'.", ex, userDistinguishedName);
                return new List<DomainComputer>();
            }
        }

        /// <summary>
        /// Checks if the specified computer is managed by the specified user.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="userDistinguishedName">Distinguished name of the user to see if they manage the computer.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>True if the computer is managed by the specified user otherwise false.</returns>
        public override bool IsComputerManagedByUser(string computerGuid, string userDistinguishedName, DomainQueryConfig config)
        {
            // The GUID is validated before conversion so that malformed input never reaches the
            // filter.
            if (!computerGuid.IsValidGUID())
            {
                Log.Write("Invalid Computer GUID: {0}.", LogCat.Error, computerGuid);
                return false;
            }
            // GUID must be in \[0-F][0-F]\[0-F][0-F]... format for searches.
            string guid = DomainHelper.GuidToLDAPQueryGuid(computerGuid);
            try
            {
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    // Search Domain Root as entry point accounts may be configured in a separate domain to the computer.
                    // Otherwise we need to loop all domains for the forest.
                    // The ObjectGUID of the computer should be sufficient to be unique, but confirm the Managed By value also.
                    SearchRequest searchRequest = new SearchRequest(
                        DomainHelper.GetRootDomainDistinguishedName(config, false),    // root LDAP path
                        string.Format("(&(objectClass=computer)(objectGUID={0})(managedBy={1}))", guid, EscapeFilterValue(userDistinguishedName)),   // filter
                        SearchScope.Subtree,
                        new[] { "name", "distinguishedName" })
                    {
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                        SizeLimit = 1 // optimization
                    };
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        Log.Write("Computer not found when checking if the user manages it.", LogCat.Trace);
                        return false;
                    }
                    // If for some reason multiple are found, make sure the distinguished name matches for every result.
                    // If found that will be at worst a harmless warning.
                    if (response.Entries.Count > 1)
                    {
                        // Multiple computers found with this GUID.
                        Log.Write("Multiple computers found with the GUID {0}.", LogCat.Error, computerGuid);
                        bool match = true;
                        // If the distinguished names don't match this is a problem as OVERLAPS may end up using the wrong computer.
                        string originalDN = response.Entries[0].DistinguishedName;
                        foreach (SearchResultEntry entry in response.Entries)
                        {
                            Log.Write("  {0}", LogCat.Error, entry.DistinguishedName);
                            // DN comparison ignores case because LDAP attribute names and values
                            // in DNs are compared case-insensitively.
                            if (!string.Equals(originalDN, entry.DistinguishedName, StringComparison.OrdinalIgnoreCase))
                            {
                                match = false;
                            }
                        }
                        if (match)
                        {
                            Log.Write("All distinguished names match, this warning can be safely ignored.", LogCat.Error);
                        }
                        else
                        {
                            Log.Write("As the results do not match and we cannot determine which computer the user is requesting, this process will fail for security purposes.", LogCat.Error);
                            return false; // Return false if we're still not sure which is the correct computer. This should be rare.
                        }
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception validating Managed By computer '{0}' in domain for user '{1}' [LDAP].", ex, computerGuid, userDistinguishedName);
                return false;
            }
        }

        // Retrieval Cache query routines

        /// <summary>
        /// Gets a list of computers that have been changed since the last check.
        /// </summary>
        /// <param name="lastCheck">The DateTime since the last check for changed computers.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <returns>Always null as this is not supported over LDAP.</returns>
        public override IReadOnlyList<PasswordCacheData> GetChangedComputersForCache(DateTime lastCheck, DomainQueryConfig config)
        {
            // No changes as not supported over LDAP.
            // This should never be called however anyway.
            return null;
        }

        /// <summary>
        /// Gets a list of computers with no LAPS password set.
        /// </summary>
        /// <param name="searchBaseDN"></param>
        /// <param name="excludeNonWindows"></param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <param name="start">The number of the record for the result set to start at.</param>
        /// <param name="limit">The maximum number of results to return. V10 enforces server side restrictions so this is only used for paging purposes. V9 uses this as a search limit (required)</param>
        /// <returns></returns>
        public override DomainComputer.ReportComputerInfoList GetComputersWithNoLAPSPassword(string searchBaseDN, bool excludeNonWindows, DomainQueryConfig config, int start, int limit)
        {
            DomainComputer.ReportComputerInfoList list = new DomainComputer.ReportComputerInfoList();
            try
            {
                // Search for objects matching the search term.
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    SearchRequest searchRequest = new SearchRequest(
                        searchBaseDN,    // Search Base DN
                        "(&(objectClass=computer)(!(ms-Mcs-AdmPwd=*))(!(msLAPS-EncryptedPassword=*))(!(msLAPS-Password=*))" + (excludeNonWindows ? "(operatingSystem=*Windows*)" : "") + ")",   // filter
                        SearchScope.Subtree,
                        new[] { "distinguishedName" })
                    {
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                        SizeLimit = config.MaxResults
                    };
                    // The VLV request control allows paging when searching. The directory takes VLV
                    // only with a sort control, and its offset counts from 1.
                    searchRequest.Controls.Add(new SortRequestControl("distinguishedName", false));
                    VlvRequestControl vlvControl = new VlvRequestControl(0, limit - 1, start + 1);
                    searchRequest.Controls.Add(vlvControl);

                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return new DomainComputer.ReportComputerInfoList();
                    }
                    // Return list of matching computers.
                    foreach (SearchResultEntry result in response.Entries)
                    {
                        if (result == null || result.DistinguishedName == null || result.Attributes == null || !result.Attributes.Contains("distinguishedName") || result.Attributes["distinguishedName"].Count  == 0) { continue; }
                        try
                        {
                            string computerDN = DomainPropertyReader.ReadString(result.Attributes, "distinguishedName");
                            list.Records.Add(new DomainComputer.ReportComputerInfo()
                            {
                                DistinguishedName = computerDN,
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.WriteDebugException("Exception reading properties for computer without a LAPS password set: {0}.", ex, result.DistinguishedName);
                        }
                    }
                    if (response.Controls != null)
                    {
                        // Every control in Controls is cast to VlvResponseControl, so a different
                        // control type in the response throws, and the outer catch then returns an
                        // empty list.
                        foreach (VlvResponseControl responseControl in response.Controls)
                        {
                            // The contentCount value returned should be the approximate number of results the search query would have found without the limits applied.
                            if (responseControl != null)
                            {
                                // ContentCount is the server's estimate of the total matches,
                                // which is used for paging and can differ from the records
                                // returned.
                                list.TotalRecordCount = responseControl.ContentCount;
                                break;
                            }
                        }
                    }
                }
                // Return list of matching computers.
                return list;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computers without a LAPS password set in search base: {0}", ex, searchBaseDN);
                return new DomainComputer.ReportComputerInfoList();
            }
        }

        /// <summary>
        /// Gets a list of computers with an expired LAPS password.
        /// </summary>
        /// <param name="searchBaseDN"></param>
        /// <param name="excludeNonWindows">Specifies whether to exclude computer with OS = non Windows from being returned.</param>
        /// <param name="minimumTimeSinceExpiry">The minimum time since expiry of the password, use zero to always return expired accounts.</param>
        /// <param name="config">Domain Query Configuration.</param>
        /// <param name="start">The number of the record for the result set to start at.</param>
        /// <param name="limit">The maximum number of results to return. V10 enforces server side restrictions so this is only used for paging purposes. V9 uses this as a search limit (required)</param>
        /// <returns></returns>
        public override DomainComputer.ReportComputerInfoList GetComputersWithExpiredLAPSPassword(string searchBaseDN, bool excludeNonWindows, TimeSpan minimumTimeSinceExpiry, DomainQueryConfig config, int start, int limit)
        {
            DomainComputer.ReportComputerInfoList list = new DomainComputer.ReportComputerInfoList();
            try
            {
                // Search for objects matching the search term.
                using (Connections.LDAP ldapConn = new Connections.LDAP(config))
                {
                    // The expiry time is stored as a count of 100 nanoseconds intervals of time since January 1, 1601 (UTC).
                    DateTime compareDateTime = DateTime.UtcNow.Subtract(minimumTimeSinceExpiry);
                    SearchRequest searchRequest = new SearchRequest(
                        searchBaseDN,    // root LDAP path
                        string.Format("(&(objectClass=computer)(|(ms-Mcs-AdmPwdExpirationTime<={0})(msLAPS-PasswordExpirationTime<={0}))" + (excludeNonWindows ? "(operatingSystem=*Windows*)" : "") + ")", compareDateTime.ToFileTimeUtc()),   // filter
                        SearchScope.Subtree,
                        new [] { "distinguishedName", "ms-Mcs-AdmPwdExpirationTime", "msLAPS-PasswordExpirationTime" })
                    {
                        TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                        SizeLimit = config.MaxResults
                    };
                    // The VLV request control allows paging when searching. The directory takes VLV
                    // only with a sort control, and its offset counts from 1.
                    searchRequest.Controls.Add(new SortRequestControl("distinguishedName", false));
                    VlvRequestControl vlvControl = new VlvRequestControl(0, limit - 1, start + 1);
                    searchRequest.Controls.Add(vlvControl);
                    
                    SearchResponse response = null;
                    try
                    {
                        response = ldapConn.SendSearchRequest(searchRequest);
                    }
                    catch (DirectoryOperationException ex)
                    {
                        response = (SearchResponse)ex.Response;
                    }
                    if (response == null || response.Entries == null || response.Entries.Count == 0)
                    {
                        return new DomainComputer.ReportComputerInfoList();
                    }
                    // Return list of matching computers.
                    foreach (SearchResultEntry result in response.Entries)
                    {
                        if (result == null || result.DistinguishedName == null || result.Attributes == null || !result.Attributes.Contains("distinguishedName") || result.Attributes["distinguishedName"].Count  == 0) { continue; }
                        try
                        {
                            string accountDN = DomainPropertyReader.ReadString(result.Attributes, "distinguishedName");

                            DateTime? passwordExpiry = null;
                            // The Windows LAPS expiry takes priority, so the date reported may be
                            // the newer attribute even when only the legacy one matched the
                            // filter.
                            if (result.Attributes.Contains("msLAPS-PasswordExpirationTime"))
                            {
                                passwordExpiry = DomainPropertyReader.ReadDateTime(result.Attributes, "msLAPS-PasswordExpirationTime");
                            }
                            else if (result.Attributes.Contains("ms-Mcs-AdmPwdExpirationTime"))
                            {
                                passwordExpiry = DomainPropertyReader.ReadDateTime(result.Attributes, "ms-Mcs-AdmPwdExpirationTime");
                            }

                            if (string.IsNullOrWhiteSpace(accountDN)) continue;
                            // Entries without a readable expiry date are skipped rather than
                            // reported with a default date.
                            if (!passwordExpiry.HasValue) continue;
                            
                            list.Records.Add(new DomainComputer.ReportComputerInfo()
                            {
                                DistinguishedName = accountDN,
                                ExpiryDate = passwordExpiry.Value
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.WriteDebugException("Exception reading properties for computer with an expired LAPS password: {0}.", ex, result.DistinguishedName);
                        }
                    }
                    if (response.Controls != null)
                    {
                        foreach (DirectoryControl control in response.Controls)
                        {
                            // Pattern matching skips controls of other types, unlike the cast used
                            // in the report of computers with no password.
                            if (control is VlvResponseControl responseControl)
                            {
                                list.TotalRecordCount = responseControl.ContentCount;
                                break;
                            }
                        }
                    }
                }
                // Return list of matching computers.
                return list;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computers with an expired LAPS password in search base: {0}", ex, searchBaseDN);
                return new DomainComputer.ReportComputerInfoList();
            }

        }

        /// <summary>
        /// Checks if a computer exists.
        /// </summary>
        /// <param name="computerGuid"></param>
        /// <param name="containerDn"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public override bool ComputerExists(string computerGuid, string containerDn, DomainQueryConfig config)
        {
            // Not supported in LDAP implementation.
            return false;
        }
    }
}
