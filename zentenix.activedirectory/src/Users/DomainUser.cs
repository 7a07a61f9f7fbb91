/*
 * DomainUser carries a directory user's name, GUID, distinguished name, domain, email and display
 * name, and its static methods run user lookups, group checks and authentication. Each static
 * method calls GetBase to choose a priority-one query backend from config.Flags. It runs that
 * backend inside a try that logs and swallows exceptions, timing it when MeasurePerformance is
 * set. Only when that yields nothing usable does it ask GetBase for the priority-two backend and
 * try again. If no priority-one backend is configured, the method returns its empty result at once
 * without trying the fallback. Instances compare equal by GUID alone, ignoring case.
 */
using zentenix.activedirectory.Groups;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;

namespace zentenix.activedirectory.Users
{
    public class DomainUser : IDomainObject
    {
        /// <summary>
        /// Plain holder returned by GetUserDistinguishedNameAndGUID; both fields start null.
        /// </summary>
        public class DistinguishedNameAndGuid
        {
            public string DistinguishedName;
            public string GUID;

            public DistinguishedNameAndGuid()
            {
            }
        }

        /// <summary>
        /// Identifies one group by domain, DN and GUID. It is a value type, so lists of it hold
        /// copies.
        /// </summary>
        public struct DomainGroupInfo
        {
            public string Domain;
            public string DistinguishedName;
            public string GUID;

            /// <summary>
            /// Used when CheckUserGroupsByGUID logs its group list joined with "|". For example,
            /// two entries give "D1/G1|D2/G2". DistinguishedName is left out.
            /// </summary>
            public override string ToString()
            {
                return $"{Domain}/{GUID}";
            }

            /// <summary>
            /// Does a linear scan comparing DNs case-insensitively. Returns false for a null or
            /// empty list, and for a null, empty or whitespace DN. A blank DN therefore never
            /// matches, even an entry whose own DN is blank.
            /// </summary>
            public static bool GroupInfoContainsDN(List<DomainGroupInfo> dgi, string distinguishedName)
            {
                if (dgi == null || dgi.Count == 0)
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(distinguishedName))
                {
                    return false;
                }

                // Stops at the first match, so duplicate entries in the list change nothing.
                foreach (var item in dgi)
                {
                    // string.Compare with ignoreCase true uses the current culture, the same rule
                    // Equals applies to GUIDs.
                    if (string.Compare(item.DistinguishedName, distinguishedName, true) == 0)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        //Constants
        public const int ACCOUNT_TYPE_GROUP = 268435456;
        public const int ACCOUNT_TYPE_NORMAL_USER = 805306368;
        /// <summary>
        /// Each UAC value is a single bit (2 is bit 1, 65536 is bit 16, 8388608 is bit 23), so it
        /// can be tested with a bitwise AND against a combined flag value.
        /// </summary>
        public const int UAC_ACCOUNT_DISABLED = 2;
        public const int UAC_ACCOUNT_PASSWORD_EXPIRED = 8388608;
        public const int UAC_DONT_EXPIRE_PASSWD = 65536;
        public const int MAX_PARALLELISM = 4;

        //Properties
        public string Name { get; set; }

        /// <summary>
        /// The only property that Equals and GetHashCode look at.
        /// </summary>
        public string GUID { get; set; }

        public string DistinguishedName { get; set; }

        public string Domain { get; set; }

        public string Email { get; set; }

        public string DisplayName { get; set; }

        /// <summary>
        /// Leaves every property null. The other constructors chain through it and fill fields in
        /// turn.
        /// </summary>
        public DomainUser()
        {
        }

        public DomainUser(string sAMAccountName, string guid) : this()
        {
            Name = sAMAccountName;
            GUID = guid;
        }

        /// <summary>
        /// Domain is always computed from the DN through DomainHelper, so it follows whatever DN is
        /// passed rather than being set separately.
        /// </summary>
        public DomainUser(string sAMAccountName, string guid, string distinguishedName) : this(sAMAccountName, guid)
        {
            DistinguishedName = distinguishedName;
            Domain = DomainHelper.DistinguishedNameToDomainName(distinguishedName);
        }

        public DomainUser(string sAMAccountName, string guid, string distinguishedName, string emailAddress) : this(sAMAccountName, guid, distinguishedName)
        {
            Email = emailAddress;
        }

        /// <summary>
        /// Hashes GUID with the current culture ignoring case, matching the case-insensitive
        /// comparison in Equals, so equal users always hash alike. A null GUID hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            return GUID == null ? 0 : StringComparer.CurrentCultureIgnoreCase.GetHashCode(GUID);
        }

        /// <summary>
        /// Equal when the other object is a DomainUser whose GUID matches ignoring case. Two null
        /// GUIDs compare equal; a null GUID against a non-null one does not.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            // The as-cast yields null for any object that is not a DomainUser, and the next check
            // turns that into false.
            var obj2 = obj as DomainUser;

            if (obj2 == null)
            {
                return false;
            }

            return string.Compare(GUID, obj2.GUID, true) == 0;
        }

        //Static Methods
        private static DomainUserQueryBase GetBase(DomainQueryConfig config, bool priorityOne = true)
        {
            // Checks the flags in a fixed order, LDAP then DirectorySearcher then Principals, and
            // returns a new backend for the first bit set. With P1DirectorySearcher | P1LDAP the
            // LDAP backend wins and the DirectorySearcher bit is ignored. A null config throws
            // here, and because every caller invokes GetBase outside its try blocks, that
            // exception reaches the caller.
            if (priorityOne)
            {
                if ((config.Flags & DomainFlags.P1LDAP) == DomainFlags.P1LDAP)
                {
                    Log.Write("User operation P1 using LDAP.", LogCat.Info);
                    return new DomainUserQueryLDAP();
                }

                if ((config.Flags & DomainFlags.P1DirectorySearcher) == DomainFlags.P1DirectorySearcher)
                {
                    Log.Write("User operation P1 using Directory Searcher.", LogCat.Info);
                    return new DomainUserQueryDirectorySearcher();
                }

                if ((config.Flags & DomainFlags.P1Principals) == DomainFlags.P1Principals)
                {
                    Log.Write("User operation P1 using User Principals.", LogCat.Info);
                    return new DomainUserQueryPrincipal();
                }

                // With no P1 bit set the result is null, logged as an error. Callers then stop
                // without consulting the P2 bits.
                Log.Write("User operation cannot begin as no priority one directory query method defined.", LogCat.Error);
                return null;
            }
            else
            {
                if ((config.Flags & DomainFlags.P2LDAP) == DomainFlags.P2LDAP)
                {
                    Log.Write("Fallback user operation P2 using LDAP.", LogCat.Info);
                    return new DomainUserQueryLDAP();
                }

                if ((config.Flags & DomainFlags.P2DirectorySearcher) == DomainFlags.P2DirectorySearcher)
                {
                    Log.Write("Fallback user operation P2 using Directory Searcher.", LogCat.Info);
                    return new DomainUserQueryDirectorySearcher();
                }

                if ((config.Flags & DomainFlags.P2Principals) == DomainFlags.P2Principals)
                {
                    Log.Write("Fallback user operation P2 using User Principals.", LogCat.Info);
                    return new DomainUserQueryPrincipal();
                }

                // A missing P2 backend is only a warning; callers keep whatever the primary
                // produced.
                Log.Write("Fallback user cannot failover as no priority 2 method specified.", LogCat.Warning);
                return null;
            }
        }

        /// <summary>
        /// Success means a non-null user. An exception from either backend is logged and treated
        /// like not found. Trace: with Flags = P1LDAP | P2DirectorySearcher and a throwing LDAP
        /// query, retVal stays null, the DirectorySearcher query runs, and its result, possibly
        /// null, is returned.
        /// </summary>
        public static DomainUser FindUser(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("FindUser({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            // Stays null if the primary throws, which is what sends control on to the fallback.
            DomainUser retVal = null;

            //Call primary
            try
            {
                // Only the backend call sits between Start and Stop, so the logged milliseconds
                // exclude backend selection and logging.
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.FindUser(domain, sAMAccountName, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.FindUser(domain, sAMAccountName, config);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so FindUser reports failure only by
                // returning null.
                Log.WriteException("Exception in FindUser using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                // Only the primary path returns early here. The fallback path below logs its
                // outcome and falls through to the shared return.
                Log.Write("Found user: {0}.", LogCat.Info, retVal.DistinguishedName);
                return retVal;
            }

            //Oops, get fallback
            Log.Write("User not found using primary method, trying fallback.", LogCat.Info);
            // A second GetBase call builds a fresh backend from the P2 bits rather than reusing
            // the primary instance.
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.FindUser(domain, sAMAccountName, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.FindUser(domain, sAMAccountName, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in FindUser using backup method.", ex);
                }

                //Finished
                if (retVal != null)
                {
                    Log.Write("Found user: {0}.", LogCat.Info, retVal.DistinguishedName);
                }
                else
                {
                    Log.Write("User not found using fallback method.", LogCat.Info);
                }
            }

            // Null when neither backend found the user, or when the primary failed and no fallback
            // is configured.
            return retVal;
        }

        /// <summary>
        /// The GUID format check runs before a backend is chosen. A malformed GUID therefore
        /// returns null without any directory query and is logged at Alert level. Otherwise this
        /// follows the same primary-then-fallback path as FindUser, with a non-null user as
        /// success.
        /// </summary>
        public static DomainUser FindUserByGUID(string domain, string guid, DomainQueryConfig config)
        {
            Log.Write("FindUserByGUID({0}, {1})", LogCat.Debug, guid, config);

            if (!guid.IsValidGUID())
            {
                Log.Write("Invalid User GUID: {0}.", LogCat.Alert, guid);
                return null;
            }

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            DomainUser retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.FindUserByGUID(domain, guid, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.FindUserByGUID(domain, guid, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in FindUserByGUID using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                Log.Write("Found user: {0}.", LogCat.Info, retVal.DistinguishedName);
                return retVal;
            }

            //Oops, get fallback
            Log.Write("User not found using primary method, trying fallback.", LogCat.Info);
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.FindUserByGUID(domain, guid, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.FindUserByGUID(domain, guid, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in FindUserByGUID using backup method.", ex);
                }

                //Finished
                if (retVal != null)
                {
                    Log.Write("Found user: {0}.", LogCat.Info, retVal.DistinguishedName);
                }
                else
                {
                    Log.Write("User not found using fallback method.", LogCat.Info);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Here an empty list counts as failure as well as null, so the fallback runs when the
        /// primary finds no matches. The result is never null: a missing primary gives a new empty
        /// list, and a null after both attempts is replaced by one.
        /// </summary>
        public static IReadOnlyList<IDomainObject> SearchForUser(string accountNameSearch, DomainQueryConfig config)
        {
            Log.Write("SearchForUser({0}, {1})", LogCat.Debug, accountNameSearch, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            // Returns an empty list rather than null, so callers can enumerate the result without
            // a null check.
            if (priDUQ == null)
            {
                return new List<IDomainObject>();
            }

            IReadOnlyList<IDomainObject> retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.SearchForUser(accountNameSearch, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.SearchForUser(accountNameSearch, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in SearchForUser using primary method.", ex);
            }

            //Finished
            if (retVal != null && retVal.Count > 0)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            // If the fallback throws or is absent, retVal still holds the primary's value, which
            // may be an empty list or null.
            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.SearchForUser(accountNameSearch, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.SearchForUser(accountNameSearch, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in SearchForUser using backup method.", ex);
                }
            }

            return retVal == null ? new List<IDomainObject>() : retVal;
        }

        /// <summary>
        /// Only null triggers the fallback, so an empty string from the primary is returned as it
        /// is. Unlike FindUser, nothing is logged about which backend succeeded or that the
        /// fallback is being tried.
        /// </summary>
        public static string GetUserDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("GetUserDistinguishedName({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            string retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.GetUserDistinguishedName(domain, sAMAccountName, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.GetUserDistinguishedName(domain, sAMAccountName, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserDistinguishedName using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.GetUserDistinguishedName(domain, sAMAccountName, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.GetUserDistinguishedName(domain, sAMAccountName, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in GetUserDistinguishedName using backup method.", ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Uses the same null-only success test as GetUserDistinguishedName. If the primary gave
        /// null and the fallback throws, the exception is logged and null is returned.
        /// </summary>
        public static string GetUserEmailAddress(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("GetUserEmailAddress({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            string retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.GetUserEmailAddress(domain, sAMAccountName, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.GetUserEmailAddress(domain, sAMAccountName, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserEmailAddress using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.GetUserEmailAddress(domain, sAMAccountName, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.GetUserEmailAddress(domain, sAMAccountName, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in GetUserEmailAddress using backup method.", ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// A null from the primary, whether from an exception or from the backend itself, makes the
        /// fallback run. Callers cannot tell those cases apart from the return value.
        /// </summary>
        public static string GetUserDisplayName(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("GetUserDisplayName({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            string retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.GetUserDisplayName(domain, sAMAccountName, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.GetUserDisplayName(domain, sAMAccountName, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserDisplayName using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.GetUserDisplayName(domain, sAMAccountName, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.GetUserDisplayName(domain, sAMAccountName, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in GetUserDisplayName using backup method.", ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Returns the backend's DistinguishedNameAndGuid object itself. Success is a non-null
        /// object, so one with null fields from the primary is still returned without trying the
        /// fallback.
        /// </summary>
        public static DistinguishedNameAndGuid GetUserDistinguishedNameAndGUID(string domain, string sAMAccountName, DomainQueryConfig config)
        {
            Log.Write("GetUserDistinguishedNameAndGUID({0}, {1}, {2})", LogCat.Debug, domain, sAMAccountName, config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            if (priDUQ == null)
            {
                return null;
            }

            DomainUser.DistinguishedNameAndGuid retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.GetUserDistinguishedNameAndGUID(domain, sAMAccountName, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.GetUserDistinguishedNameAndGUID(domain, sAMAccountName, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserDistinguishedNameAndGUID using primary method.", ex);
            }

            //Finished
            if (retVal != null)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.GetUserDistinguishedNameAndGUID(domain, sAMAccountName, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.GetUserDistinguishedNameAndGUID(domain, sAMAccountName, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in GetUserDistinguishedNameAndGUID using backup method.", ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// The principal backend never runs here. A priority-one Principals choice is replaced by
        /// LDAP, and a priority-two Principals choice is replaced below. Success needs a non-empty
        /// list, and the method never returns null.
        /// </summary>
        public static IReadOnlyList<DomainGroup> CheckUserGroupsByGUID(string userDistinguishedName, DomainQueryConfig config, List<DomainGroupInfo> groupInfo)
        {
            // The group list is logged through DomainGroupInfo.ToString joined with "|", or as
            // "Null" when it is null or empty.
            Log.Write("CheckUserGroupsByGUID({0}, {1}, {2})", LogCat.Debug, userDistinguishedName, config, groupInfo == null || groupInfo.Count == 0 ? "Null" : string.Join("|", groupInfo));

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            // Returns an empty list, not null, when no P1 bit is set.
            if (priDUQ == null)
            {
                return new List<DomainGroup>();
            }

            bool usingPrincipals = false;

            // usingPrincipals records that the swap to LDAP happened. The fallback step can then
            // replace a P2 LDAP choice, which would otherwise repeat the query just made.
            if (priDUQ is DomainUserQueryPrincipal)
            {
                priDUQ = new DomainUserQueryLDAP();
                usingPrincipals = true;
            }

            IReadOnlyList<DomainGroup> retVal = null;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    retVal = priDUQ.CheckUserGroupsByGUID(userDistinguishedName, config, groupInfo);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    retVal = priDUQ.CheckUserGroupsByGUID(userDistinguishedName, config, groupInfo);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in CheckUserGroupsByGUID using primary method.", ex);
            }

            //Finished
            if (retVal != null && retVal.Count > 0)
            {
                return retVal;
            }

            //Oops, get fallback
            DomainUserQueryBase secDUQ = GetBase(config, false);

            if (secDUQ != null)
            {
                // Trace: P1Principals | P2LDAP runs LDAP first, then DirectorySearcher instead of
                // a second LDAP. P1LDAP | P2Principals runs LDAP, then DirectorySearcher.
                // P1DirectorySearcher | P2Principals runs DirectorySearcher, then LDAP.
                if (usingPrincipals && secDUQ is DomainUserQueryLDAP)
                {
                    secDUQ = new DomainUserQueryDirectorySearcher();
                }
                else if (secDUQ is DomainUserQueryPrincipal)
                {
                    // The P1LDAP bit decides the substitute for Principals: DirectorySearcher when
                    // it is set, LDAP otherwise.
                    if ((config.Flags & DomainFlags.P1LDAP) == DomainFlags.P1LDAP)
                    {
                        secDUQ = new DomainUserQueryDirectorySearcher();
                    }
                    else
                    {
                        secDUQ = new DomainUserQueryLDAP();
                    }
                }

                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        retVal = secDUQ.CheckUserGroupsByGUID(userDistinguishedName, config, groupInfo);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        retVal = secDUQ.CheckUserGroupsByGUID(userDistinguishedName, config, groupInfo);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in CheckUserGroupsByGUID using backup method.", ex);
                }
            }

            return retVal == null ? new List<DomainGroup>() : retVal;
        }

        /// <summary>
        /// Only UserAuthenticationResult.Success counts. Any other result and any exception lead to
        /// the fallback, and the method reports just true or false, with the specific result
        /// appearing only in the log. The password itself is not logged: the debug line gets TRUE
        /// when it is null or whitespace and FALSE otherwise.
        /// </summary>
        public static bool AuthenticateUser(string domain, string username, string password, DomainQueryConfig config)
        {
            Log.Write("AuthenticateUser({0}, {1}, {2}, {3})", LogCat.Debug, domain, username, (String.IsNullOrWhiteSpace(password) ? "TRUE" : "FALSE"), config);

            //Get primary
            DomainUserQueryBase priDUQ = GetBase(config, true);

            // Without a primary backend the user is rejected at once, even if a P2 backend is
            // configured.
            if (priDUQ == null)
            {
                Log.Write("Failed to get primary Domain User Query Base.", LogCat.Error);
                return false;
            }

            // Starts as AuthenticationFailed, so a throwing primary is treated and logged as a
            // failed authentication.
            DomainUserQueryBase.UserAuthenticationResult result = DomainUserQueryBase.UserAuthenticationResult.AuthenticationFailed;

            //Call primary
            try
            {
                if (config.MeasurePerformance)
                {
                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    result = priDUQ.AuthenticateUser(domain, username, password, config);
                    sw.Stop();
                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                }
                else
                {
                    result = priDUQ.AuthenticateUser(domain, username, password, config);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in AuthenticateUser using primary method.", ex);
            }

            //Finished
            if (result == DomainUserQueryBase.UserAuthenticationResult.Success)
            {
                Log.Write("User authenticated using primary method.", LogCat.Info);
                return true;
            }

            //Oops, get fallback
            Log.Write("User could not be authenticated found using primary method ({0}), trying fallback.", LogCat.Info, result);
            DomainUserQueryBase secDUQ = GetBase(config, false);

            // If the fallback throws, result keeps the primary's non-success value; that value is
            // logged and false is returned.
            if (secDUQ != null)
            {
                //Call fallback
                try
                {
                    if (config.MeasurePerformance)
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        result = secDUQ.AuthenticateUser(domain, username, password, config);
                        sw.Stop();
                        Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);
                    }
                    else
                    {
                        result = secDUQ.AuthenticateUser(domain, username, password, config);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception in AuthenticateUser using backup method.", ex);
                }

                //Finished
                if (result == DomainUserQueryBase.UserAuthenticationResult.Success)
                {
                    Log.Write("User authenticated using fallback method.", LogCat.Info);
                    return true;
                }

                Log.Write("User could not be authenticated using fallback method ({0}).", LogCat.Info, result);
                return false;
            }

            //Out of options.
            Log.Write("No fallback method defined. User could not be authenticated.", LogCat.Info);
            // Reached only when the primary ran without success and GetBase found no P2 backend.
            return false;
        }
    }
}
