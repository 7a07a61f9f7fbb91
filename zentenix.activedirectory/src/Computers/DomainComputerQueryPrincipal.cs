/*
 * Finds computer accounts in Active Directory through the principal (AccountManagement) API and
 * maps each result into DomainComputer objects, including LAPS password state and, for one lookup,
 * the LAPS password itself. Each public method opens its own PrincipalConnection inside a using
 * block and checks Connected before querying. Queries are either query-by-example searches through
 * PrincipalSearcher or single lookups through FindByIdentity. Searches across several domains run
 * one connection per domain in parallel and merge results into a thread-safe bag. Connection
 * failures, missing objects and exceptions are logged and turned into an empty list, false or null
 * instead of being thrown to the caller.
 */
namespace zentenix.activedirectory.Computers
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Text;
    using zentenix.activedirectory.Containers;
    using zentenix.activedirectory.Connections;
    using zentenix.system.Security.CNGDPAPI;
    using zentenix.log;

    /// <summary>
    /// The class keeps no fields, so calls share no state beyond the connections each one creates
    /// and disposes itself.
    /// </summary>
    [Obsolete("No longer in use due to unresolvable ADSI errors.")]
    class DomainComputerQueryPrincipal
        : DomainComputerQueryBase
    {
        /// <summary>
        /// Returns computers whose SAM account name contains the search term, taken from every
        /// cached domain or only from the entry point's domain; includeDescription and
        /// includeLAPSStatus do not change what this method fills in.
        /// </summary>
        public override List<DomainComputer> SearchForComputers(string searchTerm, bool includeDescription, bool includeLAPSStatus, DomainQueryConfig config)
        {
            // Removing caller wildcards before wrapping the term keeps the match a plain substring
            // match; for example "PC*01" becomes "PC01" and is then searched as "*PC01*".
            searchTerm = searchTerm.Replace("*", "");

            List<string> roots = new List<string>();

            // With no entry point configured, every cached domain is searched; with one, only the
            // domain that contains the entry point is searched.
            if (string.IsNullOrWhiteSpace(config.EntryPoint))
            {
                IReadOnlyList<DomainInfo> domains =  DomainInfo.GetCachedDomains(config, false, false);

                if ((domains == null) || (domains.Count == 0))
                {
                    Log.Write("No domains could be found.", LogCat.ERROR);
                    // Callers get an empty list rather than null when no domains are known.
                    return new List<DomainComputer>();
                }

                roots.AddRange(domains.Select(d => d.Name));
            }
            else
            {
                // A single root is used here, so the parallel loop below runs just once.
                roots.Add(DomainHelper.GetDomainName(config.EntryPoint, config));
            }

            // A ConcurrentBag is needed because the per-domain lambdas add results at the same
            // time; the bag gives no ordering, so results from different domains come back
            // interleaved.
            ConcurrentBag<DomainComputer> computerList = new ConcurrentBag<DomainComputer>();

            // Parallel limited to 4 at a time - Better performance than unlimited or non-parallel.
            ParallelOptions popts = new ParallelOptions();
            popts.MaxDegreeOfParallelism = DomainComputer.MAX_PARALLELISM;

            // Parallel.ForEach blocks until every domain has finished, so the bag is complete when
            // it is read after the loop.
            Parallel.ForEach(roots, popts, (domainName) =>
            {
                // The try sits inside the lambda so that an exception in one domain is logged and
                // skips only that domain, while the other domains still return their results.
                try
                {
                    using (PrincipalConnection con = new PrincipalConnection(domainName, config.EntryPoint, config))
                    {
                        if (!con.Connected)
                        {
                            Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                            // Returning from the lambda ends work for this domain only, not the
                            // whole search.
                            return;
                        }

                        // The principal is used as a query-by-example filter: properties set on it
                        // become search conditions, and it must be created on the connection's
                        // context.
                        using (var computer = new ComputerPrincipalEx(con.Context))
                        {
                            // The leading and trailing asterisks make the SAM account name filter
                            // match the term anywhere in the name.
                            computer.SamAccountName = "*" + searchTerm + "*";

                            using (var searcher = new PrincipalSearcher(computer))
                            {
                                // execute the query
                                foreach (ComputerPrincipalEx c in searcher.FindAll())
                                {
                                    // Results are cast to ComputerPrincipalEx by the foreach, so a
                                    // result that is not of that type would show up here as null
                                    // and is skipped.
                                    if (c == null)
                                    {
                                        Log.Write("Failed to find computer principal.", LogCat.ERROR);
                                        continue;
                                    }

                                    // Only identity, name, description and distinguished name are
                                    // copied here; detailed fields such as operating system are
                                    // left at their defaults.
                                    DomainComputer cptr = new DomainComputer();
                                    cptr.GUID = c.Guid.ToString();
                                    cptr.Name = c.Name;
                                    cptr.Description = c.Description;
                                    cptr.DistinguishedName = c.DistinguishedName;
                                    cptr.Container = new DomainContainer();

                                    // The parent distinguished name is the computer's container;
                                    // for "CN=PC01,OU=Sales,DC=corp,DC=local" this yields
                                    // "OU=Sales,DC=corp,DC=local".
                                    string containerDN = DomainHelper.GetParentDistinguishedName(cptr.DistinguishedName);

                                    // Each computer costs one extra directory lookup for its
                                    // container, so large result sets mean many round trips.
                                    using (var containerObj = OuPrincipal.FindByIdentity(con.Context, IdentityType.DistinguishedName, containerDN))
                                    {
                                        if (containerObj == null)
                                        {
                                            Log.Write("Failed to find principal container object {0} for computer {1}.", LogCat.DEBUG, containerDN, cptr.DistinguishedName);
                                            // The continue skips the rest of the loop body, so a
                                            // computer whose parent cannot be found as an
                                            // OuPrincipal is left out of the results entirely.
                                            continue;
                                        }

                                        cptr.Container = new DomainContainer();
                                        cptr.Container.Name = containerObj.Name;
                                        cptr.Container.GUID = containerObj.Guid.ToString();;
                                        cptr.Container.DistinguishedName = containerObj.DistinguishedName;
                                        // The path is derived from the container's own
                                        // distinguished name returned by the directory, not from
                                        // the string computed from the computer's DN.
                                        cptr.Container.Path = DomainContainer.DistinguishedNameToPath(cptr.Container.DistinguishedName);
                                    }

                                    // PasswordSet starts false and only turns true when the legacy
                                    // LAPS attribute holds a non-blank value.
                                    cptr.PasswordSet = false;

                                    if (!string.IsNullOrWhiteSpace(c.msMcsAdmPwd))
                                    {
                                        cptr.PasswordSet = true;
                                        // The expiry is copied as it stands, null included, so
                                        // callers can tell a missing expiry from a set one.
                                        cptr.PasswordExpiryDate = c.msMcsAdmPwdExpirationTime;

                                        if (cptr.PasswordExpiryDate.HasValue)
                                        {
                                            // The comparison is against UtcNow, so the expiry
                                            // value is treated as a UTC time; a time exactly equal
                                            // to now is not yet expired.
                                            if (cptr.PasswordExpiryDate.Value < DateTime.UtcNow)
                                            {
                                                cptr.PasswordExpired = true;
                                            }
                                        }
                                        else
                                        {
                                            // A password with no expiry time is reported as
                                            // expired here.
                                            cptr.PasswordExpired = true;
                                        }
                                    }

                                    computerList.Add(cptr);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The domain name in the message shows which of the parallel searches failed.
                    Log.WriteException("Exception searching for computers with Principals on domain {0}.", ex, domainName);
                    return; // Similar to continue.
                }
            });

            // The bag is copied into a new list so the caller gets an ordinary mutable list.
            return computerList.ToList();
        }

        /// <summary>
        /// Lists the computers directly inside one container and returns one page of them; the
        /// whole container is read first and then sliced by start and limit, with approximateTotal
        /// set to the full count.
        /// </summary>
        public override IReadOnlyList<DomainComputer> GetComputersForContainerByPath(string distinguishedName, int start, int limit, DomainQueryConfig config, out int approximateTotal)
        {
            Log.Write("Getting Computers for Container by Path (Principals): {0}, {1}, {2}, {3}", LogCat.DEBUG, distinguishedName, start, limit, config);
            // The server to connect to is derived from the container's distinguished name, so no
            // separate entry point is needed.
            string entryPoint = DomainHelper.GetRootServerName(distinguishedName);
            // approximateTotal must be assigned before any return because it is an out parameter;
            // it stays 0 on every failure path.
            approximateTotal = 0;
            List<DomainComputer> computerList = new List<DomainComputer>();

            try
            {
                Log.Write("GetComputersForContainerByPath LDAP using root {0} for DN {1}.", LogCat.DEBUG, entryPoint, distinguishedName);
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, distinguishedName, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return new List<DomainComputer>();
                    }

                    // Every returned computer shares this one DomainContainer instance, since all
                    // of them live in the same container.
                    DomainContainer domainContainer = null;

                    using (var objp = OuPrincipal.FindByIdentity(con.Context, IdentityType.DistinguishedName, distinguishedName))
                    {
                        if (objp == null)
                        {
                            Log.Write("Failed to find principal container object: {0}.", LogCat.DEBUG, distinguishedName);
                            // If the distinguished name does not resolve to an OuPrincipal, no
                            // computers are listed at all.
                            return new List<DomainComputer>();
                        }

                        domainContainer = new DomainContainer();
                        domainContainer.Name = objp.Name;
                        domainContainer.GUID = objp.Guid.ToString();
                        domainContainer.DistinguishedName = objp.DistinguishedName;
                        domainContainer.Path = DomainContainer.DistinguishedNameToPath(domainContainer.DistinguishedName);
                    }

                    using (var computer = new ComputerPrincipalEx(con.Context))
                    {
                        // A name of "*" matches every computer, so the only real restriction is
                        // the search scope set below.
                        computer.Name = "*";

                        using (var searcher = new PrincipalSearcher(computer))
                        {
                            // The cast reaches the underlying DirectorySearcher so that scope and
                            // loaded attributes can be set before FindAll runs, which the
                            // principal API offers no other way to do.
                            System.DirectoryServices.DirectorySearcher ds = (System.DirectoryServices.DirectorySearcher)searcher.GetUnderlyingSearcher();
                            // OneLevel returns only direct children of the search base; computers
                            // in nested containers are not included.
                            ds.SearchScope = System.DirectoryServices.SearchScope.OneLevel;
                            // Listing the attributes to load keeps each result limited to the
                            // identity, description and legacy LAPS fields this method reads.
                            ds.PropertiesToLoad.AddRange(new []{ "objectGUID", "name", "description", "distinguishedName", "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime"});

                            // execute the query.
                            foreach (ComputerPrincipalEx c in searcher.FindAll())
                            {
                                if (c == null)
                                {
                                    Log.Write("Failed to find computer principal.", LogCat.ERROR);
                                    continue;
                                }

                                DomainComputer cptr = new DomainComputer();
                                cptr.GUID = c.Guid.ToString();
                                cptr.Name = c.Name;
                                cptr.Description = c.Description;
                                cptr.DistinguishedName = c.DistinguishedName;
                                cptr.Container = domainContainer;

                                try
                                {
                                    System.DirectoryServices.DirectoryEntry de = (System.DirectoryServices.DirectoryEntry)c.GetUnderlyingObject();
                                    // RefreshCache fetches just these two attributes into the
                                    // entry's property cache so the reads below see them without
                                    // loading the whole object.
                                    de.RefreshCache(new []{ "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime" });
                                    // Only whether the legacy password is non-blank is kept; the
                                    // password value itself is not stored on the result.
                                    cptr.PasswordSet = !string.IsNullOrWhiteSpace(DomainPropertyReader.ReadString(de.Properties, "ms-Mcs-AdmPwd"));
                                    cptr.PasswordExpiryDate = DomainPropertyReader.ReadDateTime(de.Properties, "ms-Mcs-AdmPwdExpirationTime");
                                    // Unlike SearchForComputers, a missing expiry time counts as
                                    // not expired here; for example an expiry of yesterday gives
                                    // true, and no expiry gives false.
                                    cptr.PasswordExpired = (cptr.PasswordExpiryDate.HasValue && (cptr.PasswordExpiryDate.Value < DateTime.UtcNow));
                                }
                                catch (Exception ex)
                                {
                                    // A failure reading the LAPS attributes is logged for this
                                    // computer only, and the computer is still added with its
                                    // password fields left as they were.
                                    Log.WriteException("Exception retrieving ms-Mcs-AdmPwd information for computer {0}.", ex, cptr.DistinguishedName);
                                }

                                computerList.Add(cptr);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computers using Principal on domain {0}.", ex, entryPoint);
                // Any exception, including one thrown part way through the results, discards
                // everything collected so far and returns an empty list.
                return new List<DomainComputer>();
            }

            // An empty container returns before paging, so AdjustStartLimit and GetRange never see
            // a count of zero.
            if (computerList.Count == 0)
            {
                return new List<DomainComputer>();
            }
            
            // The total is the full number of computers found, counted before the page is cut out.
            approximateTotal = computerList.Count;
            // AdjustStartLimit receives start and limit by reference and may change them against
            // the count before they are used below.
            AdjustStartLimit(computerList.Count, ref start, ref limit);
            // GetRange takes limit items starting at start from a copy of the list; with 25
            // computers, start 10 and limit 10 it returns items 10 to 19.
            return computerList.ToList().GetRange(start, limit);
        }

        /// <summary>
        /// Resolves a computer's name and distinguished name from its GUID, connecting to the
        /// server derived from the container DN; both out values stay null whenever it returns
        /// false.
        /// </summary>
        public override bool GetComputerDetailsByGUID(string computerGUID, string containerDN, out string computerName, out string computerDistinguishedName, DomainQueryConfig config)
        {
            computerName = null;
            computerDistinguishedName = null;

            string entryPoint = DomainHelper.GetRootServerName(containerDN);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, containerDN, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return false;
                    }

                    // IdentityType.Guid makes the lookup match the object's GUID rather than its
                    // name.
                    using (var computer = ComputerPrincipal.FindByIdentity(con.Context, IdentityType.Guid, computerGUID))
                    {
                        if (computer == null)
                        {
                            Log.Write("Failed to find computer principal.", LogCat.ERROR);
                            return false;
                        }

                        computerName = computer.Name;
                        computerDistinguishedName = computer.DistinguishedName;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computer details from Principal on domain {0}.", ex, entryPoint);
                return false;
            }
        }

        /// <summary>
        /// Resolves a computer's name and GUID from its distinguished name; the container DN out
        /// value is the parent DN and is set before any connection attempt, so it is filled even
        /// when the method returns false.
        /// </summary>
        public override bool GetComputerDetailsByDistinguishedName(string computerDN, out string computerName, out string computerGuid, out string containerDistinguishedName, DomainQueryConfig config)
        {
            computerName = null;
            computerGuid = null;

            string entryPoint = DomainHelper.GetRootServerName(computerDN);
            // The connection below uses this parent container, so the lookup starts from where the
            // computer lives.
            containerDistinguishedName = DomainHelper.GetParentDistinguishedName(computerDN);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, containerDistinguishedName, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return false;
                    }

                    using (var computer = ComputerPrincipal.FindByIdentity(con.Context, IdentityType.DistinguishedName, computerDN))
                    {
                        if (computer == null)
                        {
                            Log.Write("Failed to find computer principal {0}.", LogCat.ERROR, computerDN);
                            return false;
                        }

                        // A computer without a GUID is treated as a failed lookup, because the
                        // GUID is one of the values this method must return.
                        if (!computer.Guid.HasValue)
                        {
                            Log.Write("Computer principal {0} does not have a valid Guid.", LogCat.ERROR, computerDN);
                            return false;
                        }

                        computerName = computer.Name;
                        // The "D" format gives 32 hex digits in hyphen-separated groups of 8, 4,
                        // 4, 4 and 12, without braces.
                        computerGuid = computer.Guid.Value.ToString("D");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computer details from Principal on domain {0}.", ex, entryPoint);
                return false;
            }
        }

        /// <summary>
        /// Loads one computer by GUID with its descriptive attributes, service principal names and
        /// legacy LAPS state; returns null when the connection, the lookup or any step fails.
        /// </summary>
        public override DomainComputer GetComputerFullDetailsByGUID(string computerGUID, string containerDN, DomainQueryConfig config)
        {
            string entryPoint = DomainHelper.GetRootServerName(containerDN);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, containerDN, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return null;
                    }

                    using (var computer = ComputerPrincipalEx.FindByIdentity(con.Context, IdentityType.Guid, computerGUID))
                    {
                        if (computer == null)
                        {
                            Log.Write("Failed to find computer principal.", LogCat.ERROR);
                            return null;
                        }

                        DomainComputer cptr = new DomainComputer()
                        {
                            Name = computer.Name,
                            DistinguishedName = computer.DistinguishedName,
                            Description = computer.Description,
                            GUID = computer.Guid.ToString(),
                            DNSHostName = computer.Name,
                            LastLogoff = null,
                            LastLogon = computer.LastLogon,
                            LogonCount = (long)computer.BadLogonCount,     // not the correct value for logon count but will at least give an indication.
                            Location = computer.Location,
                            ManagedBy = computer.ManagedBy,
                            OperatingSystem = computer.OperatingSystem,
                            OperatingSystemVersion = computer.OperatingSystemVersion,
                            WhenChanged = computer.WhenChanged,
                            WhenCreated = computer.WhenCreated,
                        };

                        // ServicePrincipalNames is left unset when the collection is null or
                        // empty, so callers see no array rather than an empty one.
                        PrincipalValueCollection<string> servicePrincipalNames = computer.ServicePrincipalNames;

                        if ((servicePrincipalNames != null) && (servicePrincipalNames.Count > 0))
                        {
                            cptr.ServicePrincipalNames = servicePrincipalNames.ToArray();
                        }

                        // Both flags are reset before the switch, so any state the switch does not
                        // list keeps them false.
                        cptr.PasswordSet = false;
                        cptr.PasswordExpired = false;
                        // The expiry date is copied whatever state the check reports, so an
                        // expired password still carries its expiry time.
                        cptr.PasswordExpiryDate = computer.msMcsAdmPwdExpirationTime;

                        // The expiry time and DN are passed to the shared helper, which decides
                        // between not set, set and expired and does its own logging.
                        switch(DomainPropertyReader.CheckIfLAPSPasswordHasExpiredAndLogErrors(computer.msMcsAdmPwdExpirationTime, computer.DistinguishedName))
                        {
                            case DomainPropertyReader.LAPSPasswordState.NotSet:
                                cptr.PasswordSet = false;
                                break;
                            case DomainPropertyReader.LAPSPasswordState.Set:
                                cptr.PasswordSet = true;
                                cptr.PasswordExpired = false;
                                break;
                            case DomainPropertyReader.LAPSPasswordState.Expired:
                                cptr.PasswordSet = true;
                                cptr.PasswordExpired = true;
                                break;
                        }

                        return cptr;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting computer (full) details by Principal (domain {0}).", ex, entryPoint);
                return null;
            }
        }

        /// <summary>
        /// Gets the computer distinguished name using the computer GUID.
        /// </summary>
        /// <param name="computerGuid">Computer GUID.</param>
        /// <param name="containerDN">Container distinguished name.</param>
        /// <param name="distinguishedName">Returns the computer distinguished name.</param>
        public override bool GetComputerDistinguishedNameByPath(string computerGuid, string containerDN, out string distinguishedName, DomainQueryConfig config)
        {
            distinguishedName = null;

            // The log records only whether a password is configured, as TRUE or FALSE, and never
            // its value.
            Log.Write(
                "Attempting to use Principals to get distinguished name for computer '{0}' in container '{1}'. Using Password: {2}",
                LogCat.WARN,
                computerGuid,
                containerDN,
                string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");

            string entryPoint = DomainHelper.GetRootServerName(containerDN);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, containerDN, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return false;
                    }

                    using (var computer = ComputerPrincipalEx.FindByIdentity(con.Context, IdentityType.Guid, computerGuid))
                    {
                        if (computer == null)
                        {
                            Log.Write("Failed to find computer principal.", LogCat.ERROR);
                            return false;
                        }

                        distinguishedName = computer.DistinguishedName;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting distinguished name from Principal on domain {0}.", ex, entryPoint);
                return false;
            }
        }

        /// <summary>
        /// Reads a computer's LAPS password, account name and expiry by GUID, trying Windows LAPS
        /// encrypted, then Windows LAPS plain JSON, then legacy LAPS; the out values keep their
        /// defaults when a step fails.
        /// </summary>
        public override bool GetComputerLAPSPasswordAndExpiryByPath(string computerGuid, string containerDN, out string hostname, out string accountName, out string lapsPassword, out DateTime expiry, out PasswordSource source, DomainQueryConfig config)
        {
            hostname = null;
            accountName = null;
            lapsPassword = null;
            expiry = DateTime.MinValue;
            // NotApplicable stays the source when no password route gives a value.
            source = PasswordSource.NotApplicable;

            Log.Write(
                "Attempting to use Principals to get password for computer '{0}' in container '{1}'. Using Password: {2}",
                LogCat.WARN,
                computerGuid,
                containerDN,
                string.IsNullOrWhiteSpace(config.Password) ? "FALSE" : "TRUE");

            string entryPoint = DomainHelper.GetRootServerName(containerDN);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, containerDN, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return false;
                    }

                    using (var computer = ComputerPrincipalEx.FindByIdentity(con.Context, IdentityType.Guid, computerGuid))
                    {
                        if (computer == null)
                        {
                            Log.Write("Failed to find computer principal.", LogCat.ERROR);
                            return false;
                        }

                        hostname = computer.Name;

                        // The encrypted attribute, when present, always wins, and the plain
                        // attributes are never looked at in that case.
                        if (computer.msLAPSEncryptedPassword == null)
                        {
                            // With no plain Windows LAPS value, the legacy attribute is the
                            // fallback and the source is reported as LegacyLAPS whether or not
                            // that attribute holds anything.
                            if (string.IsNullOrWhiteSpace(computer.msLAPSPassword))
                            {
                                lapsPassword = computer.msMcsAdmPwd;
                                source = PasswordSource.LegacyLAPS;
                            }
                            else
                            {
                                // The plain Windows LAPS attribute holds JSON; account name and
                                // password come from that JSON, and the written time is parsed but
                                // not used.
                                if (DomainPropertyReader.ParseJSONPassword(computer.msLAPSPassword, out string json_accountName, out string json_written, out string json_password))
                                {
                                    accountName = json_accountName;
                                    lapsPassword = json_password;
                                    source = PasswordSource.WindowsLAPS;
                                }
                                else
                                {
                                    Log.Write("Failed to parse unencrypted MS LAPS Password from JSON.", LogCat.ERROR);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                // The encrypted blob is unprotected through the CNG DPAPI helper,
                                // which needs rights to decrypt; a null result is logged as a
                                // decryption failure below.
                                byte[] bpassword = NCrypt.UnProtectData(computer.msLAPSEncryptedPassword, true);

                                if (bpassword != null)
                                {
                                    // The decrypted bytes are read as UTF-16 text
                                    // (Encoding.Unicode), which then holds the same JSON layout as
                                    // the plain attribute.
                                    lapsPassword = Encoding.Unicode.GetString(bpassword);

                                    if (!string.IsNullOrWhiteSpace(lapsPassword))
                                    {
                                        if (DomainPropertyReader.ParseJSONPassword(lapsPassword, out string json_accountName, out string json_written, out string json_password))
                                        {
                                            accountName = json_accountName;
                                            lapsPassword = json_password;
                                            source = PasswordSource.WindowsLAPSEncrypted;
                                        }
                                        else
                                        {
                                            Log.Write("Failed to parse encrypted MS LAPS Password from JSON.", LogCat.ERROR);
                                        }
                                    }

                                    bpassword = null;
                                }
                                else
                                {
                                    Log.Write("Failed to decrypt MS LAPS Password - does the OVERLAPS account have permission?", LogCat.ERROR);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Clearing the password after a decryption exception makes sure no
                                // partial value is handed back.
                                Log.WriteException("Failed to decrypt MS LAPS Password - does the OVERLAPS account have permission?", ex);
                                lapsPassword = null;
                            }
                        }

                        // The Windows LAPS expiry is preferred over the legacy one; if neither is
                        // set, expiry stays DateTime.MinValue.
                        if (computer.msLAPSPasswordExpirationTime.HasValue)
                        {
                            expiry = computer.msLAPSPasswordExpirationTime.Value;
                        }
                        else if (computer.msMcsAdmPwdExpirationTime.HasValue)
                        {
                            expiry = computer.msMcsAdmPwdExpirationTime.Value;
                        }

                        // The warning is logged only when the computer was found but no password
                        // came out, which points to a missing attribute or missing read
                        // permission.
                        if ((!string.IsNullOrWhiteSpace(hostname)) && (string.IsNullOrWhiteSpace(lapsPassword)))
                        {
                            Log.Write("LAPS password not found for {0}. Either it isn't set (check for the ms-Mcs-AdmPwd property on the computer object in Active Directory) or OVERLAPS doesn't have permission to read the property.", LogCat.ERROR, hostname);
                        }
                    }
                }

                // True means the lookup itself succeeded, not that a password was found, so
                // callers must still check lapsPassword for null or blank.
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting LAPS password and expiry from Principal on domain {0}.", ex, entryPoint);
                return false;
            }
        }

        /// <summary>
        /// Finds computers whose managedBy attribute equals the user's distinguished name,
        /// searching every cached domain in parallel and merging the results.
        /// </summary>
        public override IReadOnlyList<DomainComputer> GetComputersManagedByUser(string userDistinguishedName, DomainQueryConfig config)
        {
            IReadOnlyList<DomainInfo> dinfo = DomainInfo.GetCachedDomains(config, false, false);

            if ((dinfo == null) || (dinfo.Count == 0))
            {
                Log.Write("No distinguished names could be found for any domains.", LogCat.ERROR);
                return new List<DomainComputer>();
            }

            ConcurrentBag<DomainComputer> computerList = new ConcurrentBag<DomainComputer>();

            // Parallel limited to 4 at a time - Better performance than unlimited or non-parallel.
            ParallelOptions popts = new ParallelOptions();
            popts.MaxDegreeOfParallelism = DomainComputer.MAX_PARALLELISM;

            Parallel.ForEach(dinfo, popts, (domainInfo) =>
            {
                try
                {
                    // A null container in the connection means the search is not limited to one
                    // container within the domain.
                    using (PrincipalConnection con = new PrincipalConnection(domainInfo.Name, null, config))
                    {
                        if (!con.Connected)
                        {
                            Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                            return;
                        }

                        using (var computer = new ComputerPrincipalEx(con.Context))
                        {
                            // Setting ManagedBy on the example principal makes it the filter, so
                            // only computers managed by exactly this DN are matched.
                            computer.ManagedBy = userDistinguishedName;

                            using (var searcher = new PrincipalSearcher(computer))
                            {
                                // execute the query
                                foreach (ComputerPrincipalEx c in searcher.FindAll())
                                {
                                    if (c == null)
                                    {
                                        Log.Write("Failed to find computer principal.", LogCat.ERROR);
                                        continue;
                                    }

                                    DomainComputer cptr = new DomainComputer();
                                    cptr.GUID = c.Guid.ToString();
                                    cptr.Name = c.Name;
                                    cptr.Description = c.Description;
                                    cptr.DistinguishedName = c.DistinguishedName;
                                    string containerDN = DomainHelper.GetParentDistinguishedName(cptr.DistinguishedName);

                                    using (var containerObj = OuPrincipal.FindByIdentity(con.Context, IdentityType.DistinguishedName, containerDN))
                                    {
                                        if (containerObj == null)
                                        {
                                            Log.Write("Failed to find principal container object {0} for computer {1}.", LogCat.DEBUG, containerDN, cptr.DistinguishedName);
                                            // As in SearchForComputers, a computer whose parent
                                            // container cannot be resolved is dropped from the
                                            // results.
                                            continue;
                                        }

                                        cptr.Container = new DomainContainer();
                                        cptr.Container.Name = containerObj.Name;
                                        cptr.Container.GUID = containerObj.Guid.ToString();;
                                        cptr.Container.DistinguishedName = containerObj.DistinguishedName;
                                        cptr.Container.Path = DomainContainer.DistinguishedNameToPath(cptr.Container.DistinguishedName);
                                    }

                                    cptr.PasswordSet = !string.IsNullOrWhiteSpace(c.msMcsAdmPwd);
                                    cptr.PasswordExpiryDate = c.msMcsAdmPwdExpirationTime;
                                    // A missing expiry counts as not expired here; an expiry
                                    // before the current UTC time counts as expired.
                                    cptr.PasswordExpired = (c.msMcsAdmPwdExpirationTime.HasValue) && (c.msMcsAdmPwdExpirationTime.Value < DateTime.UtcNow);
                                    computerList.Add(cptr);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The domain object is passed to the log format as it stands, so how it
                    // appears in the message depends on its ToString.
                    Log.WriteException("Exception getting computers managed by {0} using Principal on domain {1}.", ex, userDistinguishedName, domainInfo);
                    return; // Similar to continue.
                }
            });

            return computerList.ToList();
        }

        /// <summary>
        /// Checks whether a given computer is managed by the user by listing the computers the user
        /// manages and comparing their GUIDs; it searches only the domain taken from the user's
        /// distinguished name.
        /// </summary>
        public override bool IsComputerManagedByUser(string computerGuid, string userDistinguishedName, DomainQueryConfig config)
        {
            // Because the server comes from the user's DN, a managed computer in another domain
            // will not be found by this check.
            string entryPoint = DomainHelper.GetRootServerName(userDistinguishedName);

            try
            {
                using (PrincipalConnection con = new PrincipalConnection(entryPoint, null, config))
                {
                    if (!con.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.ERROR);
                        return false;
                    }

                    using (var computer = new ComputerPrincipalEx(con.Context))
                    {
                        computer.ManagedBy = userDistinguishedName;

                        using (var searcher = new PrincipalSearcher(computer))
                        {
                            // execute the query
                            foreach (ComputerPrincipalEx c in searcher.FindAll())
                            {
                                if (c == null)
                                {
                                    Log.Write("Failed to find computer principal.", LogCat.ERROR);
                                }
                                else
                                {
                                    // The comparison ignores case, so "3f2504e0-..." matches
                                    // "3F2504E0-..."; a computer with no GUID gives an empty
                                    // string and never matches a non-empty GUID.
                                    if (string.Compare(c.Guid.ToString(), computerGuid, true) == 0)
                                    {
                                        // The search stops at the first match without reading
                                        // further results.
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                // Reaching here means the query finished without a GUID match, which is reported
                // the same way as a failure.
                return false;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception checking if computer{0} managed by {1} using Principal.", ex, computerGuid, userDistinguishedName);
                return false;
            }
        }

        public override IReadOnlyList<PasswordCacheData> GetChangedComputersForCache(DateTime lastCheck, DomainQueryConfig config)
        {
            return null;
        }

        public override DomainComputer.ReportComputerInfoList GetComputersWithExpiredLAPSPassword(string searchBaseDN, bool excludeNonWindows, TimeSpan minimumTimeSinceExpiry, DomainQueryConfig config, int start, int limit)
        {
            return null;
        }

        public override DomainComputer.ReportComputerInfoList GetComputersWithNoLAPSPassword(string searchBaseDN, bool excludeNonWindows, DomainQueryConfig config, int start, int limit)
        {
            return null;
        }

        /// <summary>
        /// Determines if a computer exists using its GUID and container DN.
        /// </summary>
        /// <param name="computerGuid">The computer GUID.</param>
        /// <param name="containerDn">Container DN.</param>
        /// <param name="config">LDAP Connection config.</param>
        /// <returns>True if the computer exists.</returns>
        public override bool ComputerExists(string computerGuid, string containerDn, DomainQueryConfig config)
        {
            return false;
        }
    }
}
