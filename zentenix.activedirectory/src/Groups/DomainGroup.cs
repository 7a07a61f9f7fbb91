/*
 * Holds a directory group's name, GUID, distinguished name and domain, and offers static lookups
 * that choose a query implementation from the flag bits in DomainQueryConfig. GetBase turns the
 * priority-one or priority-two bits into an LDAP, DirectorySearcher or Principal query object.
 * Query runs the caller's lambda against the priority-one object and, when needed, against the
 * priority-two one. Each public lookup logs its arguments and hands a single method call on the
 * query base to Query.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using zentenix.activedirectory.Users;
using zentenix.log;

namespace zentenix.activedirectory.Groups
{
    /// <summary>
    /// A directory group. Like DomainUser, every static lookup tries the priority-one query method
    /// first and the priority-two method only when the first gives nothing or throws; exceptions
    /// are logged and never reach the caller.
    /// </summary>
    public class DomainGroup : IDomainObject
    {
        public string Name { get; set; }

        public string GUID { get; set; }

        public string DistinguishedName { get; set; }

        public string Domain { get; set; }

        public DomainGroup()
        {
        }

        public DomainGroup(string sAMAccountName, string guid, string distinguishedName)
        {
            Name = sAMAccountName;
            GUID = guid;
            DistinguishedName = distinguishedName;
            // Domain is derived from the distinguished name by DomainHelper, so it depends on the
            // DN passed in. The parameterless constructor leaves all four properties null.
            Domain = DomainHelper.DistinguishedNameToDomainName(distinguishedName);
        }

        //Static Methods
        private static DomainGroupQueryBase GetBase(DomainQueryConfig config, bool priorityOne = true)
        {
            // The priority-one bits are 0x01, 0x02 and 0x04, and the priority-two bits are 0x08,
            // 0x10 and 0x20. One bit of each kind is chosen for the requested pass.
            DomainFlags ldap = priorityOne ? DomainFlags.P1LDAP : DomainFlags.P2LDAP;
            DomainFlags searcher = priorityOne ? DomainFlags.P1DirectorySearcher : DomainFlags.P2DirectorySearcher;
            DomainFlags principals = priorityOne ? DomainFlags.P1Principals : DomainFlags.P2Principals;

            // The tests run in a fixed order: LDAP, then DirectorySearcher, then Principals. When
            // several bits of one priority are set, the first test wins, so flags 0x03 give LDAP.
            // GroupDefault (0x02) gives DirectorySearcher on the first pass.
            if ((config.Flags & ldap) == ldap)
            {
                Log.Write("Group operation P{0} using LDAP.", LogCat.Info, priorityOne ? 1 : 2);
                return new DomainGroupQueryLDAP();
            }

            if ((config.Flags & searcher) == searcher)
            {
                Log.Write("Group operation P{0} using Directory Searcher.", LogCat.Info, priorityOne ? 1 : 2);
                return new DomainGroupQueryDirectorySearcher();
            }

            if ((config.Flags & principals) == principals)
            {
                Log.Write("Group operation P{0} using Group Principals.", LogCat.Info, priorityOne ? 1 : 2);
                return new DomainGroupQueryPrincipal();
            }

            // With no bit of the requested priority set, null is returned. A missing priority one
            // is logged as an error and a missing priority two only as a warning. GroupDefault
            // (0x02) sets no priority-two bit, so with the default the second pass ends here.
            Log.Write("Group operation has no priority {0} directory query method defined.", priorityOne ? LogCat.Error : LogCat.Warning, priorityOne ? 1 : 2);
            return null;
        }

        /// <summary>
        /// Runs the query with the priority-one method, then with the priority-two method when the
        /// first returned null (or an empty list) or threw.
        /// </summary>
        private static T Query<T>(string operation, DomainQueryConfig config, Func<DomainGroupQueryBase, T> query) where T : class
        {
            // retVal carries the first pass's result into the second pass. When no priority-two
            // method is configured, the null or empty list from priority one is what the caller
            // gets.
            T retVal = null;

            foreach (bool priorityOne in new[] { true, false })
            {
                DomainGroupQueryBase queryBase = GetBase(config, priorityOne);

                // A null base ends the whole loop at once. With no priority-one method, nothing is
                // queried at all and null is returned.
                if (queryBase == null)
                {
                    return retVal;
                }

                try
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    // An exception from the query leaves retVal at its earlier value and is only
                    // logged, so the loop goes on to the backup method.
                    retVal = query(queryBase);
                    if (config.MeasurePerformance)
                    {
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in {0} using {1} method.", ex, operation, priorityOne ? "primary" : "backup");
                }

                // For example, GetMembersByDistinguishedName returning zero members on priority
                // one still tries priority two. Any other result type counts as found whenever it
                // is non-null, including an empty string.
                if (retVal != null && !(retVal is IReadOnlyList<DomainUser> list && list.Count == 0))
                {
                    return retVal;
                }
            }

            // After both passes the backup's result is returned, and it may still be null or an
            // empty list.
            return retVal;
        }

        public static DomainGroup FindGroup(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("FindGroup({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);
            return Query("FindGroup", config, q => q.FindGroup(domain, sAMAccountName, config));
        }

        public static DomainGroup FindGroupByGUID(string domain, string guid, DomainQueryConfig config)
        {
            Log.Write("FindGroupByGUID({0}, {1}, {2})", LogCat.Debug, domain, guid, config);
            return Query("FindGroupByGUID", config, q => q.FindGroupByGUID(domain, guid, config));
        }

        public static string GetGroupDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("GetGroupDistinguishedName({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);
            return Query("GetGroupDistinguishedName", config, q => q.GetGroupDistinguishedName(domain, sAMAccountName, config));
        }

        public static IReadOnlyList<DomainUser> GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config)
        {
            Log.Write("GetMembersByDistinguishedName({0}, {1})", LogCat.Debug, groupDN, config);
            // The null-coalescing fallback means callers always get a list. It is empty when both
            // methods failed, were missing or found no members.
            return Query("GetMembersByDistinguishedName", config, q => q.GetMembersByDistinguishedName(groupDN, config)) ?? new List<DomainUser>();
        }
    }
}
