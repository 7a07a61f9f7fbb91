/*
 * Answers group queries by running DirectorySearcher over connections opened by
 * DirectoryEntryConnector. The single-group lookups use the default domain for the configured
 * order when no domain is given, fetch one result and wrap any failure in DomainException. Member
 * listing has two paths, chosen by config.UseSlowGroupRecursion. The fast path asks the global
 * catalog for users under a transitive memberOf rule and retries over a direct LDAP connection if
 * that finds nothing. The slow path collects nested groups recursively with GetGroupsInGroup and
 * then reads the direct members of each one. Names and distinguished names go through
 * EscapeLdapFilterValue before they are put into a filter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;

using zentenix.activedirectory.LDAP;
using zentenix.activedirectory.Connections;
using zentenix.activedirectory.Users;
using zentenix.log;

namespace zentenix.activedirectory.Groups
{
    internal class DomainGroupQueryDirectorySearcher : DomainGroupQueryBase
    {
        public override DomainGroup? FindGroup(string? domain, string sAMAccountName, DomainQueryConfig config)
        {
            // Stars are removed, so "Sales*" becomes an exact lookup of "Sales" and never a
            // wildcard match.
            sAMAccountName = sAMAccountName.Replace("*", "");

            try
            {
                // The resolved domain is used to pick the connection and also becomes the Domain
                // of the returned group.
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = DomainHelper.GetDefaultDomainName(config.DomainOrder);
                }

                using (DirectoryEntryConnector domainLdap = new DirectoryEntryConnector(domain, config, false, false, true))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(domainLdap.Entry, "(&(objectCategory=group)(sAMAccountName=" + EscapeLdapFilterValue(sAMAccountName) + "))", new string[] { "sAMAccountName", "objectGUID", "distinguishedName" }))
                    {
                        // Client and server limits both come from config.TimeoutMinutes; for
                        // example, 5 gives a five-minute TimeSpan.
                        searcher.ClientTimeout = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.ServerTimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
                        // Only the first match is fetched.
                        searcher.SizeLimit = 1;

                        SearchResult entry = searcher.FindOne();
                        if (entry == null)
                        {
                            Log.Write("Could not find a group with the sAMAccountName {0}.", LogCat.ERROR, sAMAccountName);
                            return null;
                        }

                        // A result without sAMAccountName or objectGUID returns null with no log
                        // entry, unlike the not-found case above.
                        if ((DomainPropertyReader.AttributeIsSet(entry.Properties, "sAMAccountName", true) == false) ||
                            (DomainPropertyReader.AttributeIsSet(entry.Properties, "objectGUID", true) == false))
                        {
                            return null;
                        }

                        string guid = DomainPropertyReader.ReadGUID(entry.Properties, "objectGUID");
                        string dn = DomainPropertyReader.ReadString(entry.Properties, "distinguishedName");

                        // This runs only when the default-domain lookup also gave a blank name;
                        // the domain is then derived from the group's own distinguished name.
                        if (string.IsNullOrWhiteSpace(domain))
                        {
                            domain = DomainHelper.DistinguishedNameToDomainName(dn);
                        }

                        return new DomainGroup { Name = DomainPropertyReader.ReadString(entry.Properties, "sAMAccountName"), Domain = domain, GUID = guid, DistinguishedName = dn };
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including connection errors, is rethrown as DomainException with
                // the original as the inner exception, while a group that is not found returns
                // null.
                throw new DomainException("Exception searching for group.", ex);
            }
        }

        public override DomainGroup? FindGroupByGUID(string? domain, string guid, DomainQueryConfig config)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = DomainHelper.GetDefaultDomainName(config.DomainOrder);
                }

                // DomainHelper converts the GUID text into the value form that the objectGUID
                // filter below needs.
                string ldapGuid = DomainHelper.GuidToLDAPQueryGuid(guid);

                using (DirectoryEntryConnector domainLdap = new DirectoryEntryConnector(domain, config, false, false, true))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(domainLdap.Entry, string.Format("(&(objectCategory=group)(objectGUID={0}))", ldapGuid), new string[] { "sAMAccountName", "objectGUID", "distinguishedName" }))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.ServerTimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.SizeLimit = 1;

                        SearchResult entry = searcher.FindOne();
                        if (entry == null)
                        {
                            Log.Write("Could not find a group with the GUID {0}.", LogCat.ERROR, guid);
                            return null;
                        }

                        if ((DomainPropertyReader.AttributeIsSet(entry.Properties, "sAMAccountName", true) == false) ||
                            (DomainPropertyReader.AttributeIsSet(entry.Properties, "objectGUID", true) == false))
                        {
                            return null;
                        }

                        string dn = DomainPropertyReader.ReadString(entry.Properties, "distinguishedName");

                        // Unlike FindGroup, Domain always comes from the group's distinguished
                        // name; the domain argument only picks the connection.
                        return new DomainGroup { Name = DomainPropertyReader.ReadString(entry.Properties, "sAMAccountName"), Domain = DomainHelper.DistinguishedNameToDomainName(dn), GUID = DomainPropertyReader.ReadGUID(entry.Properties, "objectGUID"), DistinguishedName = dn };
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception searching for group.", ex);
            }
        }

        /// <summary>
        /// Depth-first walk of the groups nested in groupDN. Each level searches for groups whose
        /// memberOf equals the given DN, appends each new one to groupResults and recurses into it.
        /// groupResults also serves as the visited set: a DN already in it is neither added nor
        /// walked again, which ends cycles such as A in B and B in A. For example, if A contains B
        /// and B contains C, walking A appends B and then C.
        /// </summary>
        internal void GetGroupsInGroup(string groupDN, DomainQueryConfig config, List<DomainUser.DomainGroupInfo> groupResults)
        {
            Log.Write(string.Format("DomainGroupDirectorySearcher.GetGroupsinGroup({0}, {1})", groupDN, config), LogCat.INFO);

            try
            {
                // The search starts at the forest root domain's DN over the global catalog with
                // referrals chased, so it is not confined to the group's own domain.
                string rootDomainDN = DomainHelper.GetRootDomainDistinguishedName(config, false);
                DirectoryEntryConnector.ConnectorOptions options = DirectoryEntryConnector.ConnectorOptions.ConnectToGlobalCatalog | DirectoryEntryConnector.ConnectorOptions.ChaseAllReferrals | DirectoryEntryConnector.ConnectorOptions.DisableControllerDiscovery;

                using (DirectoryEntryConnector domainLdap = new DirectoryEntryConnector(rootDomainDN, config, options))
                {
                    // With no entry the walk stops at this level without error, and groupResults
                    // keeps what it already holds.
                    if (domainLdap.Entry == null)
                    {
                        return;
                    }

                    using (DirectorySearcher searcher = new DirectorySearcher(domainLdap.Entry, "(&(objectCategory=group)(memberOf=" + EscapeLdapFilterValue(groupDN) + "))", new string[] { "distinguishedName", "objectGUID" }))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.ServerTimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
                        // A non-zero PageSize turns on paged retrieval, so more than one page of
                        // nested groups can be read.
                        searcher.PageSize = 1000;
                        searcher.SearchScope = SearchScope.Subtree;

                        using (SearchResultCollection entries = searcher.FindAll())
                        {
                            // No results means groupDN has no nested groups, which is the normal
                            // leaf case of the recursion.
                            if (entries == null || entries.Count == 0)
                            {
                                Log.Write("No groups found in group " + groupDN + ".", LogCat.INFO);
                                return;
                            }

                            foreach (SearchResult result in entries)
                            {
                                if ((result != null) && (result.Path != null))
                                {
                                    try
                                    {
                                        string memberDN = DomainPropertyReader.ReadString(result.Properties, "distinguishedName");

                                        if (!string.IsNullOrWhiteSpace(memberDN))
                                        {
                                            if (!DomainUser.DomainGroupInfo.GroupInfoContainsDN(groupResults, memberDN))
                                            {
                                                Log.Write("Recursively found group " + memberDN + " in group " + groupDN + ".", LogCat.INFO);
                                                DomainUser.DomainGroupInfo info = new DomainUser.DomainGroupInfo { DistinguishedName = memberDN, GUID = DomainPropertyReader.ReadGUID(result.Properties, "objectGUID") };

                                                info.Domain = DomainHelper.GetRootDistinguishedName(memberDN);

                                                // The group is added before the recursive call, so a
                                                // cycle that leads back to this DN is caught by
                                                // GroupInfoContainsDN and not walked again.
                                                groupResults.Add(info);

                                                // A failure inside the recursive call reaches this
                                                // loop as DomainException, which the catch below
                                                // ignores, so only that branch is lost and the
                                                // sibling groups are still walked.
                                                GetGroupsInGroup(memberDN, config, groupResults);
                                            }
                                        }
                                    }
                                    catch (DomainException)
                                    {
                                        // ignore group we could not resolve
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteDebugException("Exception reading properties of group: {0}", ex, result.Path);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures at this level are logged and rethrown as DomainException; a parent
                // level in the walk ignores them, and so does the slow member path.
                Log.WriteException("Exception getting groups in group: {0}", ex, groupDN);
                throw new DomainException("Exception getting groups in group: " + groupDN, ex);
            }
        }

        /// <summary>
        /// Slow member path: gathers the starting group and all of its nested groups, then asks
        /// each one for direct members over a direct LDAP connection (GC not used, in-chain rule
        /// off). The results are joined without removing duplicates, so a user who is in two of the
        /// groups appears twice.
        /// </summary>
        private IReadOnlyList<DomainUser> GetMembersByDistinguishedNameSlow(string groupDN, DomainQueryConfig config)
        {
            Log.Write("DomainGroupDirectorySearcher.GetMembersByDistinguishedNameSlow({0}, {1})", LogCat.INFO, groupDN, config);

            List<DomainUser.DomainGroupInfo> nestedGroups = new List<DomainUser.DomainGroupInfo>();
            // The starting group goes first with only its DN set, so its own direct members are
            // read first and a nested group that points back to it is already counted as visited.
            nestedGroups.Add(new DomainUser.DomainGroupInfo { DistinguishedName = groupDN });

            try
            {
                // If the walk fails partway, the groups appended before the failure are still
                // used.
                GetGroupsInGroup(groupDN, config, nestedGroups);
            }
            catch (Exception)
            {
                // ignore exception getting nested groups, just go with what we have
            }

            List<DomainUser> nestedMembers = new List<DomainUser>();

            foreach (DomainUser.DomainGroupInfo nestedGroup in nestedGroups)
            {
                try
                {
                    // Because tryLdapInsteadOfGc is true, no global-catalog fallback is tried. A
                    // null result makes AddRange throw, which the catch turns into skipping that
                    // group.
                    nestedMembers.AddRange(GetMembersByDistinguishedName(nestedGroup.DistinguishedName, config, true, false));
                }
                catch (Exception)
                {
                    // ignore groups we could not find members in
                }
            }

            return nestedMembers;
        }
       
        /// <summary>
        /// The fast path starts on the global catalog with the transitive rule, so a single search
        /// covers nested membership.
        /// </summary>
        public override IReadOnlyList<DomainUser>? GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config)
        {
            if (config.UseSlowGroupRecursion == true)
            {
                return GetMembersByDistinguishedNameSlow(groupDN, config);
            }
            else
            {
                return GetMembersByDistinguishedName(groupDN, config, false, true);
            }
        }

        /// <summary>
        /// tryLdapInsteadOfGc chooses between a direct connection to the group's own root DN and
        /// the forest root over the global catalog. useLdapMatchingRuleInChain chooses between a
        /// transitive memberOf match and a direct one. Returns null if the connector has no entry,
        /// an empty list if nothing matched, and otherwise the users that were read.
        /// </summary>
        private IReadOnlyList<DomainUser>? GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config, bool tryLdapInsteadOfGc, bool useLdapMatchingRuleInChain)
        {
            Log.Write("DomainGroupDirectorySearcher.GetMembersByDistinguishedName({0}, {1})", LogCat.INFO, groupDN, config);

            // These are declared outside the try so the catch can log which server and path were
            // used; they stay empty if the failure happens before the connector is created.
            string serverName = "";
            string connPath = "";

            try
            {
                DirectoryEntryConnector.ConnectorOptions options = DirectoryEntryConnector.ConnectorOptions.None;

                // The referral-chasing option from config applies on both the global-catalog and
                // the direct paths.
                if (config.ChaseAllReferrals)
                {
                    options |= DirectoryEntryConnector.ConnectorOptions.ChaseAllReferrals;
                }

                string entryPointString = "";

                if (tryLdapInsteadOfGc == true)
                {
                    entryPointString = DomainHelper.GetRootDistinguishedName(groupDN);
                }
                else
                {
                    entryPointString = DomainHelper.GetRootDomainDistinguishedName(config, false);
                    options |= DirectoryEntryConnector.ConnectorOptions.ConnectToGlobalCatalog;
                    options |= DirectoryEntryConnector.ConnectorOptions.DisableControllerDiscovery;
                }

                Log.Write("Root DN entry point for the group: {0}", LogCat.INFO, entryPointString);

                using (DirectoryEntryConnector domainLdap = new DirectoryEntryConnector(entryPointString, config, options))
                {
                    // This returns null, not an empty list, and the public overload passes that
                    // null on to its caller.
                    if (domainLdap.Entry == null)
                    {
                        return null;
                    }

                    // Blank values are replaced with "Not Specified" so the error log below always
                    // has something to show.
                    serverName = string.IsNullOrWhiteSpace(domainLdap.Server) ? "Not Specified" : domainLdap.Server;
                    connPath = (domainLdap.Path == null) ? "Not Specified" : domainLdap.Path.ToString();

                    string ldapLookup = "";

                    if (useLdapMatchingRuleInChain == true)
                    {
                        // The transitive rule matches users in nested groups at any depth, so no
                        // recursive walk is needed on this path.
                        ldapLookup = "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(groupDN) + "))";
                    }
                    else
                    {
                        ldapLookup = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(groupDN) + "))";
                    }

                    using (DirectorySearcher searcher = new DirectorySearcher(domainLdap.Entry, ldapLookup, new string[] { "sAMAccountName", "objectGUID", "distinguishedName", "mail", "userPrincipalName" }))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.ServerTimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.PageSize = 1000; // max value for ldap
                        searcher.SearchScope = SearchScope.Subtree;

                        using (SearchResultCollection entries = searcher.FindAll())
                        {
                            // On a global-catalog search that finds nothing, the method calls
                            // itself once with tryLdapInsteadOfGc set to true and keeps the same
                            // matching rule. That second call cannot fall back again, so there are
                            // at most two searches. If the direct search also finds nothing, an
                            // empty list is returned.
                            if (entries == null || entries.Count == 0)
                            {
                                if (tryLdapInsteadOfGc == false)
                                {
                                    Log.Write("No members found in the group {0}. Trying to fall back on direct LDAP connection instead of Global Catalog.", LogCat.WARN, groupDN);

                                    return GetMembersByDistinguishedName(groupDN, config, true, useLdapMatchingRuleInChain);
                                }
                                else
                                {
                                    Log.Write("No members found in the group {0}.", LogCat.WARN, groupDN);
                                }

                                return new List<DomainUser>();
                            }

                            // With MaxResults 0, a count of 1000 or more is logged; with
                            // MaxResults of 1000 or more, reaching MaxResults is logged. Values
                            // from 1 to 999 never log. For example, MaxResults 0 with 1000 entries
                            // logs, and MaxResults 5000 with 4999 entries does not.
                            if ((config.MaxResults == 0 && entries.Count >= 1000) || (config.MaxResults >= 1000 && entries.Count >= config.MaxResults))
                            {
                                Log.Write("Group member searcher returned {0} results and may be hitting the server limit.", LogCat.ERROR, entries.Count);
                            }

                            List<DomainUser> members = new List<DomainUser>();

                            foreach (SearchResult result in entries)
                            {
                                if ((result != null) && (result.Path != null))
                                {
                                    try
                                    {
                                        string name = DomainPropertyReader.ReadString(result.Properties, "sAMAccountName");
                                        // Entries without an account name are skipped without a
                                        // log entry.
                                        if (string.IsNullOrWhiteSpace(name))
                                        {
                                            continue;
                                        }

                                        string dn = DomainPropertyReader.ReadString(result.Properties, "distinguishedName");
                                        string guid = DomainPropertyReader.ReadGUID(result.Properties, "objectGUID");

                                        // get the primary email address or the identity principal name
                                        // this is used in cases where the user might be on a federated login on a different domain and might not be available in a current domain
                                        string primaryEmail = DomainPropertyReader.ReadEmail(result.Properties);

                                        Log.Write("Found group member object {0}.", LogCat.INFO, dn);

                                        // If both mail and userPrincipalName are blank, the user
                                        // is still added with a blank address after the error is
                                        // logged.
                                        if (string.IsNullOrWhiteSpace(primaryEmail))
                                        {
                                            primaryEmail = DomainPropertyReader.ReadString(result.Properties, "userPrincipalName");

                                            if (string.IsNullOrWhiteSpace(primaryEmail))
                                            {
                                                Log.Write("Could not read 'mail' or 'userPrincipalName' properties from {0}.", LogCat.ERROR, name);
                                            }
                                        }

                                        members.Add(new DomainUser(name, guid, dn, primaryEmail));
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure while reading one entry drops only that
                                        // member, logged at debug level, and the loop goes on.
                                        Log.WriteDebugException("Exception reading properties of group member: {0}", ex, result.Path);
                                    }
                                }
                            }

                            return members;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception getting group members: {0}", ex, groupDN);
                Log.Write("The connection entry point was initialised to: Server - " + serverName + ", Path - " + connPath, LogCat.INFO);

                // A failure inside the fallback call arrives here as DomainException and is
                // wrapped a second time.
                throw new DomainException("Exception getting group members: " + groupDN, ex);

            }
            finally
            {
                serverName = null;
                connPath = null;
            }
        }

        /// <summary>
        /// Runs the same account-name lookup as FindGroup but reads only distinguishedName. Stars
        /// are not removed here, so escaping makes each one a literal character. A group that is
        /// not found, or has no DN, returns null without a log entry.
        /// </summary>
        public override string? GetGroupDistinguishedName(string? domain, string sAMAccountName, DomainQueryConfig config)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(domain))
                {
                    domain = DomainHelper.GetDefaultDomainName(config.DomainOrder);
                }

                using (DirectoryEntryConnector domainLdap = new DirectoryEntryConnector(domain, config, false, false, true))
                {
                    using (DirectorySearcher searcher = new DirectorySearcher(domainLdap.Entry, "(&(objectCategory=group)(sAMAccountName=" + EscapeLdapFilterValue(sAMAccountName) + "))", new string[] { "distinguishedName" }))
                    {
                        searcher.ClientTimeout = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.ServerTimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
                        searcher.SizeLimit = 1;

                        SearchResult entry = searcher.FindOne();
                        if (entry == null)
                        {
                            return null;
                        }

                        if (DomainPropertyReader.AttributeIsSet(entry.Properties, "distinguishedName", true) == false)
                        {
                            return null;
                        }

                        return DomainPropertyReader.ReadString(entry.Properties, "distinguishedName");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new DomainException("Exception getting group distinguished name.", ex);
            }
        }

        /// <summary>
        /// Encodes the characters that have special meaning in LDAP filter values (backslash, star,
        /// parentheses and NUL) as a backslash followed by two hex digits, and leaves all other
        /// characters as they are. For example, "R&amp;D (EU)*" becomes "R&amp;D \28EU\29\2a". A
        /// null or empty value is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder escaped = new StringBuilder(value.Length);

            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\':
                        escaped.Append("\\5c");
                        break;
                    case '*':
                        escaped.Append("\\2a");
                        break;
                    case '(':
                        escaped.Append("\\28");
                        break;
                    case ')':
                        escaped.Append("\\29");
                        break;
                    case '\0':
                        escaped.Append("\\00");
                        break;
                    default:
                        escaped.Append(c);
                        break;
                }
            }

            return escaped.ToString();
        }

   }
}
