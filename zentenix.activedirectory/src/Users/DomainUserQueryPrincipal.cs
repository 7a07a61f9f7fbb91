/*
 * Implements the user queries of the base class with the
 * System.DirectoryServices.AccountManagement principal API; each lookup that reaches the directory
 * opens its own PrincipalConnection and disposes it before returning. Single-user lookups resolve
 * one UserPrincipal by account name, GUID or distinguished name and copy its fields into
 * DomainUser or smaller results. SearchForUser fans out over the cached domain list in parallel,
 * running a user search and then a group search per domain into one shared concurrent bag.
 * FindUser, FindUserByGUID and AuthenticateUser turn exceptions into null or a failed result,
 * while the other lookups and the private search helpers log and rethrow. No state is kept between
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Threading.Tasks;
using zentenix.activedirectory.Connections;
using zentenix.activedirectory.Groups;
using zentenix.log;

namespace zentenix.activedirectory.Users
{
    /// <summary>
    /// Holds no fields; every method works only on its locals and on the connection it opens.
    /// </summary>
    class DomainUserQueryPrincipal : DomainUserQueryBase
    {
        /// <summary>
        /// Looks up one user by exact sAMAccountName and returns null when the connection fails,
        /// when no principal matches or when an exception is thrown, so the result alone does not
        /// tell these cases apart.
        /// </summary>
        public override DomainUser FindUser(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            // Asterisks are removed so the name is taken literally, e.g. "j*doe" is looked up as
            // "jdoe". This runs before the try, so a null name throws out of the method instead of
            // returning null.
            sAMAccountName = sAMAccountName.Replace("*", "");
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, sAMAccountName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        // A blank domain argument is replaced by one that DomainHelper derives
                        // from the principal's DN, so the returned Domain names where the user was
                        // found rather than echoing the empty input.
                        if (string.IsNullOrWhiteSpace(domain))
                            domain = DomainHelper.DistinguishedNameToDomainName(principal.DistinguishedName);

                        // Email falls back to the user principal name only when EmailAddress is
                        // blank and the UPN contains '@'; a UPN without '@' gives null. The same
                        // rule is repeated in FindUserByGUID, searchForUserByDomain and
                        // GetUserEmailAddress.
                        var email = 
                            !string.IsNullOrWhiteSpace(principal.EmailAddress) ? principal.EmailAddress : 
                            (!string.IsNullOrWhiteSpace(principal.UserPrincipalName) && principal.UserPrincipalName.Contains("@")) ? principal.UserPrincipalName : null;

                        return new DomainUser
                        {
                            Name = principal.SamAccountName,
                            Domain = domain,
                            GUID = principal.Guid?.ToString("D"),
                            DistinguishedName = principal.DistinguishedName,
                            DisplayName = principal.DisplayName,
                            Email = email
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // The domain logged here is the value after the replacement above, when that step
                // ran.
                Log.WriteException("Exception finding user using principals: {0}/{1}.", ex, domain, sAMAccountName);
                return null;
            }
        }

        /// <summary>
        /// The GUID string is matched with IdentityType.Guid. Unlike FindUser, Domain in the result
        /// is always derived from the found DN, and the domain argument only chooses where to
        /// connect.
        /// </summary>
        public override DomainUser FindUserByGUID(string domain, string guid, DomainQueryConfig config)
        {
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.Guid, guid))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        var email = !string.IsNullOrWhiteSpace(principal.EmailAddress) ? principal.EmailAddress :
                            (!string.IsNullOrWhiteSpace(principal.UserPrincipalName) && principal.UserPrincipalName.Contains("@"))
                                ? principal.UserPrincipalName : null;

                        return new DomainUser
                        {
                            Name = principal.SamAccountName,
                            Domain = DomainHelper.DistinguishedNameToDomainName(principal.DistinguishedName),
                            GUID = principal.Guid?.ToString("D"),
                            DistinguishedName = principal.DistinguishedName,
                            Email = email,
                            DisplayName = principal.DisplayName
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception finding user using principals: {0} {1}.", ex, domain, guid);
                return null;
            }
        }

        /// <summary>
        /// Returns the users and groups whose account names contain the search text, across every
        /// cached domain. Domains run in parallel, so the order of the returned list is not fixed.
        /// </summary>
        public override IReadOnlyList<IDomainObject> SearchForUser(string accountNameSearch, DomainQueryConfig config)
        {
            Log.Write("DomainUserPrincipal.SearchForUser({0}, {1})", LogCat.Debug, accountNameSearch, config);

            // the Principals method of querying simply does not work for deep/child domains, so we need to explicitly do:
            //   QueryDomainForUser the domain context again for each domain (including root and child)
            var idc_domain = DomainInfo.GetCachedDomains(config, config.EnableMultiForestAuthentication);

            // When no domains are cached, the result is an empty list rather than null.
            if (idc_domain == null || idc_domain.Count == 0)
            {
                Log.Write("Failed to search for user using principals - no domains found.", LogCat.Warning);
                return new List<IDomainObject>();
            }

            // build a collection of domain queries we can perform in parallel
            var results = new ConcurrentBag<IDomainObject>();

            // MAX_PARALLELISM caps how many domains are queried at once; each query opens its own
            // connection.
            var parallelOptions = new ParallelOptions {MaxDegreeOfParallelism = DomainUser.MAX_PARALLELISM};

            // A return inside this lambda ends only the current domain's iteration, and the other
            // domains still run. A helper's rethrown exception stops the loop and leaves
            // Parallel.ForEach wrapped in an AggregateException.
            Parallel.ForEach(idc_domain, parallelOptions, domainInfo =>
            {
                Log.Write("Searching domain {0} for users with account name like {1}.", LogCat.Debug, domainInfo, accountNameSearch);
                // results.Count is read once, when the call starts, and passed as the starting
                // count. The helper's cap therefore does not see entries that other domains add
                // while it runs.
                var userResults = searchForUserByDomain(domainInfo.Name, accountNameSearch, results.Count, config);

                if (userResults != null && userResults.Count > 0)
                {
                    Log.Write("Found {0} results.", LogCat.Debug, userResults.Count);
                    foreach (var result in userResults)
                        results.Add(result);
                }
                else
                {
                    Log.Write("Found no results.", LogCat.Debug);
                }

                // The test is strictly greater than, so a total exactly at MaxResults still lets
                // this domain run its group search. A MaxResults of zero or less disables the cap.
                if (config.MaxResults > 0 && results.Count > config.MaxResults)
                {
                    Log.Write("Maximum number of results found.", LogCat.Debug);
                    return;
                }

                Log.Write("Searching domain {0} for groups with account name like {1}.", LogCat.Debug, domainInfo, accountNameSearch);
                // Groups are searched with the same text and the updated count, so users found in
                // this domain count toward the group search's cap.
                var groupResults = searchForGroupByDomain(domainInfo.Name, accountNameSearch, results.Count, config);

                if (groupResults != null && groupResults.Count > 0)
                {
                    Log.Write("Found {0} results.", LogCat.Debug, groupResults.Count);
                    foreach (var result in groupResults)
                        results.Add(result);
                }
                else
                {
                    Log.Write("Found no results.", LogCat.Debug);
                }

                if (config.MaxResults > 0 && results.Count > config.MaxResults)
                {
                    Log.Write("Maximum number of results found.", LogCat.Debug);
                    return;
                }
            });

            // Distinct drops entries that are equal by the objects' own equality, such as the same
            // object returned by more than one domain. The bag's enumeration order carries into
            // the list.
            return results.Distinct().ToList();
        }

        /// <summary>
        /// Searches one domain for users whose sAMAccountName contains the text and stops once the
        /// running total passes MaxResults. A connection failure gives an empty list, while
        /// exceptions are logged and rethrown to SearchForUser.
        /// </summary>
        private IReadOnlyList<DomainUser> searchForUserByDomain(string domain, string accountNameSearch, int currentResultCount, DomainQueryConfig config)
        {
            // Caller wildcards are stripped and the text trimmed, then wrapped in '*' on both
            // sides for a contains match, e.g. " sm*ith " becomes "*smith*".
            accountNameSearch = accountNameSearch.Replace("*", "").Trim();
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return new List<DomainUser>();
                    }

                    using (var searchPrincipal = new UserPrincipal(connection.Context))
                    {
                        searchPrincipal.SamAccountName = "*" + accountNameSearch + "*";
                        using (var searcher = new PrincipalSearcher(searchPrincipal))
                        {
                            var results = new List<DomainUser>();
                            foreach (UserPrincipal user in searcher.FindAll())
                            {
                                // The check runs before each add. With MaxResults 10 and
                                // currentResultCount 8, counts 0, 1 and 2 pass (8, 9 and 10 are
                                // not above 10), and at count 3 the sum 11 breaks. Three users are
                                // added, for a total of 11.
                                if (config.MaxResults > 0 && currentResultCount + results.Count > config.MaxResults)
                                    break;

                                Log.Write("  Principal Found User {0}", LogCat.Debug, user.DistinguishedName);
                                string email = null;
                                if (!string.IsNullOrWhiteSpace(user.EmailAddress))
                                    email = user.EmailAddress;
                                else if (!string.IsNullOrWhiteSpace(user.UserPrincipalName) && user.UserPrincipalName.Contains("@"))
                                    email = user.UserPrincipalName;

                                // Domain is the name passed in rather than one read from the DN,
                                // and DisplayName is left unset in search results.
                                var result = new DomainUser { Name = user.SamAccountName, Domain = domain, GUID = user.Guid?.ToString("D"), DistinguishedName = user.DistinguishedName, Email = email };

                                // Skips a user equal to one already collected from this same
                                // search.
                                if (!results.Contains(result))
                                    results.Add(result);
                            }

                            return results;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception querying domain context when searching for user in domain {0}.", ex, domain);
                throw;
            }
        }

        /// <summary>
        /// Mirrors searchForUserByDomain for GroupPrincipal, with the same wildcard wrapping, cap
        /// arithmetic, empty result on connection failure and log-and-rethrow. It builds
        /// DomainGroup entries, which carry no email.
        /// </summary>
        private IReadOnlyList<DomainGroup> searchForGroupByDomain(string domain, string accountNameSearch, int currentResultCount, DomainQueryConfig config)
        {
            accountNameSearch = accountNameSearch.Replace("*", "").Trim();
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return new List<DomainGroup>();
                    }

                    using (var searchPrincipal = new GroupPrincipal(connection.Context))
                    {
                        searchPrincipal.SamAccountName = "*" + accountNameSearch + "*";
                        using (var searcher = new PrincipalSearcher(searchPrincipal))
                        {
                            var results = new List<DomainGroup>();
                            foreach (GroupPrincipal group in searcher.FindAll())
                            {
                                if (config.MaxResults > 0 && currentResultCount + results.Count > config.MaxResults)
                                    break;

                                Log.Write("  Principal Found Group {0}", LogCat.Debug, group.DistinguishedName);

                                var result = new DomainGroup { Name = group.SamAccountName, Domain = domain, GUID = group.Guid?.ToString("D"), DistinguishedName = group.DistinguishedName };

                                if (!results.Contains(result))
                                    results.Add(result);
                            }

                            return results;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception querying domain context when searching for group in domain {0}.", ex, domain);
                throw;
            }
        }

        /// <summary>
        /// Unlike FindUser, the name keeps any asterisks and exceptions are rethrown after logging.
        /// Null is returned only when the connection fails or no user matches.
        /// </summary>
        public override string GetUserDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, sAMAccountName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        return principal.DistinguishedName;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting distinguished name for user {0}/{1}.", ex, domain,
                    sAMAccountName);
                throw;
            }
        }

        /// <summary>
        /// Returns EmailAddress when it is set, otherwise the UPN if it contains '@', else null.
        /// This is the same order FindUser uses to fill Email.
        /// </summary>
        public override string GetUserEmailAddress(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, sAMAccountName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        if (string.IsNullOrWhiteSpace(principal.EmailAddress))
                        {
                            if (string.IsNullOrWhiteSpace(principal.UserPrincipalName))
                                return null;
                            if (!principal.UserPrincipalName.Contains("@"))
                                return null;
                            return principal.UserPrincipalName;
                        }

                        return principal.EmailAddress;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting email for user {0}/{1}.", ex, domain, sAMAccountName);
                throw;
            }
        }

        /// <summary>
        /// DisplayName is returned as stored and can itself be null, so a null result does not by
        /// itself mean the user was missing.
        /// </summary>
        public override string GetUserDisplayName(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, sAMAccountName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        return principal.DisplayName;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting display name for user {0}/{1}.", ex, domain, sAMAccountName);
                throw;
            }
        }

        /// <summary>
        /// Both values come from one lookup. The GUID is formatted "D" (hyphenated, no braces) and
        /// is null when the principal has none.
        /// </summary>
        public override DomainUser.DistinguishedNameAndGuid GetUserDistinguishedNameAndGUID(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return null;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, sAMAccountName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return null;
                        }

                        return new DomainUser.DistinguishedNameAndGuid { DistinguishedName = principal.DistinguishedName, GUID = principal.Guid?.ToString("D") };
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting distinguished name and guid for user {0}/{1}.", ex, domain, sAMAccountName);
                throw;
            }
        }

        /// <summary>
        /// Returns the entries of groupInfo that the user, given by DN, belongs to. A null or empty
        /// groupInfo returns an empty list at once, without connecting.
        /// </summary>
        public override IReadOnlyList<DomainGroup> CheckUserGroupsByGUID(string userDistinguishedName, DomainQueryConfig config, List<DomainUser.DomainGroupInfo> groupInfo)
        {
            if (groupInfo == null || groupInfo.Count == 0)
                return new List<DomainGroup>();

            Log.Write("Checking if user {0} is a member of any groups: {1}", LogCat.Verbose, userDistinguishedName, string.Join(", ", groupInfo.Select(g => g.GUID)));

            try
            {
                // The connection targets the root DN that DomainHelper derives from the user's DN
                // rather than a named domain. The fourth argument is the inverse of
                // EnableMultiForestAuthentication.
                using (var connection = new PrincipalConnection(DomainHelper.GetRootDistinguishedName(userDistinguishedName), null, config, !config.EnableMultiForestAuthentication))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return new List<DomainGroup>(); // not much we can do
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.DistinguishedName, userDistinguishedName))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal.", LogCat.Error);
                            return new List<DomainGroup>();
                        }

                        Log.Write("Found principal object for user.", LogCat.Debug);
                        // Target GUID strings are parsed into a set, so matching compares Guid
                        // values and braces or upper-case hex in the strings still match. A
                        // malformed string throws FormatException, which is logged and rethrown
                        // below.
                        var groupSet = new HashSet<Guid>(groupInfo.Select(d => new Guid(d.GUID)));

                        var results = new List<DomainGroup>();
                        var foundResult = false;
                        // GetGroups lists the groups the user is directly a member of. Groups
                        // without a GUID are skipped, and matches are added in the order they are
                        // enumerated.
                        foreach (GroupPrincipal matchingGroup in principal.GetGroups())
                        {
                            if (!matchingGroup.Guid.HasValue) // abnormal condition - what group is this?
                            {
                                Log.Write("Group {0} does not have a GUID, ignoring it.", LogCat.Debug, matchingGroup.Name);
                            }
                            else
                            {
                                if (groupSet.Contains(matchingGroup.Guid.Value))
                                {
                                    Log.Write("Found match for group {0}.", LogCat.Debug,
                                        matchingGroup.Guid.Value.ToString("D"));
                                    foundResult = true;
                                    results.Add(new DomainGroup(matchingGroup.SamAccountName, matchingGroup.Guid.Value.ToString("D"), matchingGroup.DistinguishedName));
                                }
                            }
                        }

                        // Authorization groups are consulted only when no direct group matched, so
                        // results never mix the two lists. A user who matches one target directly
                        // and reaches another only through nesting gets just the direct match.
                        if (!foundResult)
                        {
                            // no results yet, check the user's authorization groups instead
                            Log.Write("No results found when getting groups from the user account, checking specifically for Authorization Groups instead.",  LogCat.Verbose);
                            // GetAuthorizationGroups returns the security groups the user holds,
                            // nested membership included, so this pass can find targets reached
                            // only through other groups.
                            foreach (GroupPrincipal matchingGroup in principal.GetAuthorizationGroups())
                            {
                                if (!matchingGroup.Guid.HasValue) // abnormal condition - what group is this?
                                {
                                    Log.Write("Authorisation Group {0} does not have a GUID, ignoring it.", LogCat.Debug, matchingGroup.Name);
                                }
                                else
                                {
                                    if (groupSet.Contains(matchingGroup.Guid.Value))
                                    {
                                        Log.Write("Found match for authorization group {0} ({1}).", LogCat.Debug,
                                            matchingGroup.Name, matchingGroup.Guid.Value.ToString("D"));
                                        results.Add(new DomainGroup(matchingGroup.SamAccountName, matchingGroup.Guid.Value.ToString("D"), matchingGroup.DistinguishedName));
                                    }
                                }
                            }
                        }

                        return results;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged and rethrown, so a failed directory call is not reported as "no groups".
                Log.WriteException("Exception checking user's groups: {0}", ex, userDistinguishedName);
                throw;
            }
        }

        /// <summary>
        /// Checks account state before the password: lookup by sAMAccountName, then expiry (unless
        /// BypassExpiredAccountCheck), then lockout and disabled state, and only then
        /// ValidateCredentials. Only a missing user yields UserNotFound; connection failures and
        /// exceptions yield AuthenticationFailed.
        /// </summary>
        public override UserAuthenticationResult AuthenticateUser(string domain, string username, string password, DomainQueryConfig config)
        {
            // This process does not really work as UPN's, so we do:
            // -> FindUser
            // -> ValidateCredentials ...
            try
            {
                using (var connection = new PrincipalConnection(domain, null, config))
                {
                    if (!connection.Connected)
                    {
                        Log.Write("Failed to connect to domain context.", LogCat.Error);
                        return UserAuthenticationResult.AuthenticationFailed;
                    }

                    using (var principal = UserPrincipal.FindByIdentity(connection.Context, IdentityType.SamAccountName, username))
                    {
                        if (principal == null)
                        {
                            Log.Write("Failed to find user principal {0}/{1} for authentication.", LogCat.Error, domain, username);
                            return UserAuthenticationResult.UserNotFound;
                        }

                        if (!config.BypassExpiredAccountCheck)
                        {
                            // A null expiration date means the account never expires; a date
                            // earlier than the current UTC time fails.
                            if (principal.AccountExpirationDate != null &&
                                principal.AccountExpirationDate < DateTime.UtcNow)
                            {
                                Log.Write("User account {0}/{1} cannot be authenticated as it has expired.", LogCat.Error, domain, username);
                                return UserAuthenticationResult.AuthenticationFailed;
                            }
                        }

                        // Any non-null lockout time fails authentication; the time itself is not
                        // compared with the current time.
                        if (principal.AccountLockoutTime != null)
                        {
                            Log.Write("User account {0}/{1} cannot be authenticated as it has a Lockout Time assigned to it.", LogCat.Error, domain, username);
                            return UserAuthenticationResult.AuthenticationFailed;
                        }

                        // A null Enabled is not treated as disabled; only an explicit false fails.
                        if (principal.Enabled != null)
                        {
                            if (!principal.Enabled.Value)
                            {
                                Log.Write("User account {0}/{1} cannot be authenticated as it is disabled.", LogCat.Error, domain, username);
                                return UserAuthenticationResult.AuthenticationFailed;
                            }
                        }
                    }

                    // The principal has been disposed by this point. The username is validated
                    // exactly as given, on the same context, using Negotiate.
                    if (!connection.Context.ValidateCredentials(username, password, ContextOptions.Negotiate))
                        return UserAuthenticationResult.AuthenticationFailed;
                    return UserAuthenticationResult.Success;
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception authenticating user {0}/{1} with Principals.", ex, domain, username);
                return UserAuthenticationResult.AuthenticationFailed;
            }
        }
    }
}
