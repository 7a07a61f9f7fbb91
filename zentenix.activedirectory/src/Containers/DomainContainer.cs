using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using zentenix.activedirectory.Connections;
using zentenix.log;

namespace zentenix.activedirectory.Containers
{
    /// <summary>
    /// An Active Directory container containing other containers and objects.
    /// </summary>
    public class DomainContainer : IDomainObject
    {
        /// <summary>
        /// Error code when we don't have permission to read LAPS properties.
        /// </summary>
        public const string NO_PROPERTIES_ERROR = "NOPROPERTIES";

        /// <summary>
        /// Error code when we don't have permissions for any of the LAPS attributes.
        /// </summary>
        public const string NO_ACCESS_RULES_ERROR = "NOACCESSRULES";

        /// <summary>
        /// Container groups.
        /// </summary>
        [Flags]
        public enum SearchFlags
        {
            /// <summary>
            /// No containers.
            /// </summary>
            None = 0,

            /// <summary>
            /// Include 'users' containers.
            /// </summary>
            IncludeUsers = 1,

            /// <summary>
            /// Include 'computers' containers.
            /// </summary>
            IncludeComputers = 2
        }

        /// <summary>
        /// Preference in order to return owner container and member container if they exist.
        /// </summary>
        public enum MultipleDomainPreferenceOrder
        {
            /// <summary>
            /// Return the parent container first and leave the discarded domain in an OtherDomainObject extra entry
            /// </summary>
            RootFirst,
            Default = RootFirst, DomainForestOrder = RootFirst, ForestRootOnly = RootFirst,

            /// <summary>
            /// Return only the parent 'owner' container and discard child domain entry with a log entry.
            /// </summary>
            SingleDomainOnly,
            LogonDomain = SingleDomainOnly, CurrentDomainFirst = SingleDomainOnly,

            /// <summary>
            /// Return member container and leave owner in OtherDomainObject extra entry
            /// </summary>
            MemberFirst,
            ComputerDomain = MemberFirst, CurrentDomainOnly = MemberFirst
        }


        /// <summary>
        /// Flags to say if access properties are read, write, or both.
        /// </summary>
        [Flags]
        public enum LAPSPropertyAccess
        {
            /// <summary>
            /// Neither read nor write.
            /// </summary>
            None = 0,

            /// <summary>
            /// Read access.
            /// </summary>
            Read = 1,

            /// <summary>
            /// Write access.
            /// </summary>
            Write = 2
        }

        /// <summary>
        /// Permission details for reading and/or writing LAPS attributes on an Organizational Unit.
        /// </summary>
        public class LAPSPropertyPermission
        {
            /// <summary>
            /// The access values under the name zentenix.lapsui.service's LAPS debug scan uses.
            /// </summary>
            public static class PropertyPermission
            {
                public const LAPSPropertyAccess None = LAPSPropertyAccess.None, Read = LAPSPropertyAccess.Read, Write = LAPSPropertyAccess.Write;
            }

            /// <summary>
            /// The identity the permission is set for (normally a group name).
            /// </summary>
            public string UserIdentity;

            /// <summary>
            /// LAPS v1 - AdmPwd.
            /// </summary>
            public LAPSPropertyAccess AdmPwd = LAPSPropertyAccess.None;

            /// <summary>
            /// LAPS v1 - AdmPwdExpirationTime.
            /// </summary>
            public LAPSPropertyAccess AdmPwdExpirationTime = LAPSPropertyAccess.None;

            /// <summary>
            /// LAPS v2 - MSLAPS-Password.
            /// </summary>
            public LAPSPropertyAccess MSLapsPassword = LAPSPropertyAccess.None;

            /// <summary>
            /// LAPS v2 - MSLAPS-EncryptedPassword.
            /// </summary>
            public LAPSPropertyAccess MSLapsEncryptedPassword = LAPSPropertyAccess.None;

            /// <summary>
            /// LAPS v2 - MSLAPS-PasswordExpirationTime.
            /// </summary>
            public LAPSPropertyAccess MSLapsExpirationTime = LAPSPropertyAccess.None;
        }

        /// <summary>
        /// GUID attached to Active Directory object as an objectGUID attribute.
        /// Initially obtained as a byte array so also cached as Base64 encoded string of the byte array.
        /// </summary>
        public string GUID { get; set; }

        /// <summary>
        /// Object name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Object distinguished name. e.g. CN=Server01,OU=Systems,OU=Nodes,DC=example,DC=local.
        /// </summary>
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Object path. e.g. example.local/Nodes/Systems/Server01
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// The is the container from another discovered domain.
        /// </summary>
        public bool IsExtraDomain { get; set; }

        /// <summary>
        /// The parent's distinguished name. Determinde by stripping the first OU or DC from the distinguished name.
        /// </summary>
        public string ParentDistinguishedName { get; set; }

        /// <summary>
        /// All child containers. Including OUs, CNs, Builtins, Groups and Users.
        /// </summary>
        public List<IDomainObject> Children { get; set; }

        /// <summary>
        /// Get the query handler.
        /// </summary>
        private static DomainContainerQueryBase GetBase(DomainQueryConfig config, bool priorityOne = true)
        {

            // Every configuration currently gets the DirectorySearcher-based handler; neither
            // config nor priorityOne changes the result.
            return new DomainContainerQueryDirectorySearcher();
        }

        /// <summary>
        /// Get the root Active Directory information.
        /// </summary>
        public static DomainContainer GetRoot(DomainQueryConfig config)
        {
            // The adapter is created outside the try block, so only failures inside the query are
            // logged and turned into null.
            var adapter = GetBase(config);

            try
            {
                // Callers must treat null as failure: any exception from the query is logged and
                // swallowed here rather than propagated.
                return adapter.GetRoot(config);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception when getting root.", ex);

                return null;
            }
        }

        /// <summary>
        /// Set the parent container's reference from the distinguished name.
        /// </summary>
        public void SetParent()
        {
            // A container with no distinguished name keeps whatever ParentDistinguishedName it
            // already had instead of having it cleared.
            if (string.IsNullOrWhiteSpace(DistinguishedName))
            {
                return;
            }

            ParentDistinguishedName = DomainHelper.GetParentDistinguishedName(DistinguishedName);
        }

        /// <summary>
        /// Get a list of changed Organizational Units (OUs) since the provided Date/Time.
        /// Returns a collection of Distinguished Name (LDAPPath) strings.
        /// Usually returns a count of 1 - if the modifyTimestamp was updated, and any discovered parents.
        /// Requires the Global Catalog to be up to date - active Domain Controller.
        /// Will throw an exception if the 'modifyTimestamp' attribute is not indexed in the Global Catalog.
        /// Speed up this query using the following command in the Domain Controller:-
        /// dsmod attribute cn=modifyTimestamp,cn=Schema,cn=Configuration,<domain-configuration-path> -storageindexpresent yes
        /// e.g.
        /// dsmod attribute cn=modifyTimestamp,cn=Schema,cn=Configuration,DC=example,DC=local -storageindexpresent yes
        /// </summary>
        public static IReadOnlyList<string> GetChangedOUs(DateTime lastCheck, DomainQueryConfig config)
        {
            // If a default date is given, clamp it to a sensible start date.
            if (lastCheck == DateTime.MinValue)
            {
                // DateTime.MinValue means "no previous check". A fixed early date makes the query
                // return every OU that has a modifyTimestamp instead of passing year 0001 to the
                // directory.
                lastCheck = new DateTime(1980, 1, 1);
            }

            // The date is logged day-first, e.g. 1 January 1980 at midnight appears as 01/01/1980
            // 00:00:00.
            Log.Write("GetChangedOUs({0:dd/MM/yyyy HH:mm:ss}, {1})", LogCat.Debug, lastCheck, config);

            // This query always uses the DirectorySearcher handler directly rather than GetBase.
            var adapter = new DomainContainerQueryDirectorySearcher();

            try
            {
                // The timed and untimed branches must make the same query call so that measuring
                // performance never changes the result.
                if (config.MeasurePerformance)
                {
                    var sw = new Stopwatch();

                    sw.Start();

                    var result = adapter.GetChangedOUs(lastCheck, config);

                    sw.Stop();

                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);

                    return result;
                }

                // Callers cannot tell "nothing changed" from "query failed": both come back as an
                // empty list, never null.
                return adapter.GetChangedOUs(lastCheck, config);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception when getting a list of changed OUs.", ex);

                return new List<string>();
            }
        }

        /// <summary>
        /// Find the parent container in a flat list of containers.
        /// </summary>
        public static DomainContainer FindParent(string distinguishedName, List<DomainContainer> parents)
        {
            // A blank DN is a caller error and throws. An empty parent list only means "not found"
            // and returns null.
            if (string.IsNullOrWhiteSpace(distinguishedName))
            {
                throw new ArgumentNullException(nameof(distinguishedName));
            }

            if (parents == null || parents.Count == 0)
            {
                return null;
            }

            var parentDN = DomainHelper.GetParentDistinguishedName(distinguishedName);

            // A DN with no parent component, such as a top-level domain DN, has nothing to match,
            // so the search ends here.
            if (string.IsNullOrWhiteSpace(parentDN))
            {
                return null;
            }

            // The search is depth-first in list order, and the first container whose DN equals the
            // parent DN wins. If DNs are duplicated, later matches are ignored.
            foreach (var parent in parents)
            {
                // Direct match on parent Distinguished Name.
                if (string.Compare(parentDN, parent.DistinguishedName, true) == 0)
                {
                    return parent;
                }

                if (parent.Children != null)
                {
                    // Recurse children using the list of child containers.
                    var child = FindParent(distinguishedName, parent.Children.OfType<DomainContainer>().ToList());

                    if (child != null)
                    {
                        return child;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Look in the passed list of Containers and match them to the given parent distinguished name.
        /// Build a list of child containers that contain the passed parent in their [ParentDistinguishedName] property.
        /// If no parent DN is set in the container, assume a 1-level depth using the DN (Top-level = container DN parent, single-level OU/CN)
        /// </summary>
        public static List<DomainContainer> FindRoots(string rootDistinguishedName, List<DomainContainer> allContainers)
        {
            // A blank root DN throws, but an empty or null container list returns null rather than
            // an empty list. Callers must handle both null and an empty result.
            if (string.IsNullOrWhiteSpace(rootDistinguishedName))
            {
                throw new ArgumentNullException(nameof(rootDistinguishedName));
            }

            if (allContainers == null || allContainers.Count == 0)
            {
                return null;
            }

            var children = new List<DomainContainer>();

            foreach (var parent in allContainers)
            {
                // An explicitly set ParentDistinguishedName takes priority over the one derived
                // from the DN. This lets callers attach a container somewhere other than its DN
                // would imply.
                var parentDN = parent.ParentDistinguishedName;

                if (string.IsNullOrWhiteSpace(parentDN))
                {
                    // Fallback for containers where SetParent was never called: the parent is
                    // taken as the DN with its first component removed, i.e. one level up.
                    parentDN = DomainHelper.GetParentDistinguishedName(parent.DistinguishedName);
                }

                // Only direct children match, one level below the root. Grandchildren have a
                // different parent DN and are not returned.
                if (string.Compare(parentDN, rootDistinguishedName, true) == 0)
                {
                    children.Add(parent);
                }
            }

            return children;
        }

        /// <summary>
        /// Look in the passed list of Containers and match them to the given parent distinguished name.
        /// Build a list of child containers that contain the passed parent in their [ParentDistinguishedName] property.
        /// If no parent DN is set in the container, assume a 1-level depth using the DN (Top-level = container DN parent, single-level OU/CN)
        /// </summary>
        public static List<DomainContainer> FindChildren(string parentDistinguishedName, List<DomainContainer> allContainers)
        {
            // Child lookup follows the same rules as root lookup, including null for an empty list
            // and the exception for a blank DN.
            return FindRoots(parentDistinguishedName, allContainers);
        }

        /// <summary>
        /// Get a hierarchical out-of-the-box Active Directory directory structure of child containers.
        /// </summary>
        /// <param name="config">Connection configuration.</param>
        /// <param name="cancellationToken">Pass a cancellation request.</param>
        public static DomainContainer GetActiveDirectoryStructure(DomainQueryConfig config, CancellationToken cancellationToken)
        {
            Log.Write("GetActiveDirectoryStructure({0})", LogCat.Debug, config);

            var adapter = GetBase(config);

            try
            {
                if (config.MeasurePerformance)
                {
                    var sw = new Stopwatch();

                    sw.Start();

                    // SearchFlags.None is passed, so neither the Users nor the Computers flag is
                    // set for this structure query.
                    var result = adapter.GetDirectoryStructure(config, cancellationToken, SearchFlags.None);

                    sw.Stop();

                    Log.Write("Query took {0}ms.", LogCat.Debug, sw.ElapsedMilliseconds);

                    return result;
                }

                return adapter.GetDirectoryStructure(config, cancellationToken, SearchFlags.None);
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation through the token, is logged and returned as
                // null rather than rethrown.
                Log.WriteException("Exception when getting Active Directory structure.", ex);

                return null;
            }
        }

        /// <summary>
        /// Convert a Distinguished Name to a Path with / characters separating containers.
        /// </summary>
        public static string DistinguishedNameToPath(string dn)
        {
            // Path components come back with the domain first, so the result runs from the domain
            // down to the deepest container.
            var comps = DistinguishedNameToPathComps(dn);

            if (comps == null || comps.Count == 0)
            {
                return null;
            }

            // Regex.Unescape removes backslash escapes left in DN values, so an escaped character
            // in a name appears in its literal form in the path.
            return System.Text.RegularExpressions.Regex.Unescape(string.Join("/", comps));
        }

        /// <summary>
        /// Convert a Distinguished Name to a list of strings of container path components. use to generate Path
        /// </summary>
        public static IReadOnlyList<string> DistinguishedNameToPathComps(string dn)
        {
            // Blank input gives an empty list, never null. DistinguishedNameToPath maps that empty
            // list to null.
            if (string.IsNullOrWhiteSpace(dn))
            {
                return new List<string>();
            }

            // Only the text before the comma that follows the first "DC=" is kept, so only the
            // first domain component takes part in the split. Worked example:
            // "OU=B,OU=A,DC=example,DC=local" keeps "OU=B,OU=A,DC=example".
            var iDomainCompBegins = dn.IndexOf("DC=");

            var iDomainCompEnds = iDomainCompBegins < 0 ? -1 : dn.IndexOf(",", iDomainCompBegins);

            var domainInfo = iDomainCompEnds < 0 ? dn : dn.Substring(0, iDomainCompEnds);

            // Make sure the first comp is seen (won't be prefixed with a comma).
            domainInfo = "," + domainInfo;

            // Splitting ",OU=B,OU=A,DC=example" gives [B, A, example]. RemoveEmptyEntries drops
            // the empty entry produced by the leading separator.
            var comps = domainInfo.Split(new string[] { ",OU=", ",DC=", ",CN=" }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // DNs list the leaf first. Reversing gives the domain first, e.g. [example, A, B].
            comps.Reverse();

            return comps;
        }

        /// <summary>
        /// Get permission details of who can read or write LAPS v1 and v2 attributes to/from objects in the target container OU.
        /// </summary>
        /// <exception cref="DomainException">Errors relating to the inability to read LAPS attributes will be error codes only.</exception>
        public static IReadOnlyList<LAPSPropertyPermission> GetLAPSPropertyPermissions(DomainQueryConfig config, string distinguishedName, DomainHelper.LAPSSchemaGuidResult lapsGuids)
        {
            // If for some reason we didn't get the GUIDs we are looking for, we can also exit.
            if (!lapsGuids.Success)
            {
                // attempt to retrieve using the configured credentials
                lapsGuids = DomainHelper.GetLAPSSchemaGuids(config.Username, config.Password);

                if (!lapsGuids.Success)
                {
                    // attempt again, from current user
                    lapsGuids = DomainHelper.GetCurrentLAPSSchemaGuids();

                    if (!lapsGuids.Success)
                    {
                        // Failure to identify the attributes is reported by error code only, so
                        // callers can match on NO_PROPERTIES_ERROR.
                        throw new DomainException(NO_PROPERTIES_ERROR);
                    }
                }
            }

            // Use Directory Entry connector so we can get the ObjectSecurity.
            using (var ldap = new DirectoryEntryConnector(distinguishedName, config))
            {
                if (ldap.Entry == null)
                {
                    // Throwing inside the using block still disposes the connector.
                    throw new DomainException(NO_PROPERTIES_ERROR);
                }

                try
                {
                    // Get the authorisation rules for this object.
                    AuthorizationRuleCollection rules = ldap.Entry.ObjectSecurity.GetAccessRules(true, true, typeof(NTAccount));

                    if (rules == null || rules.Count == 0)
                    {
                        // This exception is raised inside the outer try below. That catch turns it
                        // into an empty list, so callers see no rules as an empty result rather
                        // than this error code.
                        throw new DomainException(NO_ACCESS_RULES_ERROR);
                    }

                    // The dictionary is keyed on identity name, so several rules for one group
                    // merge into a single permission entry.
                    var permissions = new Dictionary<string, LAPSPropertyPermission>();

                    // Loop through each access rule.
                    foreach (AuthorizationRule rule in rules)
                    {
                        try
                        {
                            // Get the [ActiveDirectoryAccessRule]. If this fails, move onto the next access rule.
                            if (!(rule is ActiveDirectoryAccessRule adRule))
                            {
                                continue;
                            }

                            // Just access the flags.
                            ActiveDirectoryRights rights = adRule.ActiveDirectoryRights;

                            // Only 'ObjectAceTypePresent' rules are valid for GUID-scoped access rules.
                            if ((adRule.ObjectFlags & ObjectAceFlags.ObjectAceTypePresent) != ObjectAceFlags.ObjectAceTypePresent)
                            {
                                continue;
                            }

                            // Use a default name if the identity reference is null.
                            string user = "Unknown Identity";

                            if (adRule.IdentityReference != null && !string.IsNullOrWhiteSpace(adRule.IdentityReference.Value))
                            {
                                user = adRule.IdentityReference.Value;
                            }

                            // Is this the [AdmPwd] GUID? Could be no access rule specified for this attribute.
                            // Only interested if there is a rule that allows read/write.
                            if (lapsGuids.AdmPwd != Guid.Empty && adRule.ObjectType == lapsGuids.AdmPwd && adRule.AccessControlType == AccessControlType.Allow)
                            {
                                if ((rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
                                {
                                    // Flags are OR-ed into an existing entry. A group with a read
                                    // rule and a separate write rule ends up with Read | Write,
                                    // which is 3.
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].AdmPwd |= LAPSPropertyAccess.Read;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, AdmPwd = LAPSPropertyAccess.Read });
                                    }
                                }

                                // Read and write are tested separately, so a single rule granting
                                // both sets both flags.
                                if ((rights & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].AdmPwd |= LAPSPropertyAccess.Write;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, AdmPwd = LAPSPropertyAccess.Write });
                                    }
                                }
                            }

                            // Is this the [AdmPwdExpirationTime] GUID? Could be no access rule specified for this attribute.
                            // Only interested if there is a rule that allows read/write.
                            if (lapsGuids.AdmPwdExpirationTime != Guid.Empty && adRule.ObjectType == lapsGuids.AdmPwdExpirationTime && adRule.AccessControlType == AccessControlType.Allow)
                            {
                                if ((rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].AdmPwdExpirationTime |= LAPSPropertyAccess.Read;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, AdmPwdExpirationTime = LAPSPropertyAccess.Read });
                                    }
                                }


                                if ((rights & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].AdmPwdExpirationTime |= LAPSPropertyAccess.Write;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, AdmPwdExpirationTime = LAPSPropertyAccess.Write });
                                    }
                                }
                            }

                            // Is this the [msLAPS-Password] GUID? Could be no access rule specified for this attribute.
                            // Only interested if there is a rule that allows read/write.
                            if (lapsGuids.MSLAPSPassword != Guid.Empty && adRule.ObjectType == lapsGuids.MSLAPSPassword && adRule.AccessControlType == AccessControlType.Allow)
                            {

                                if ((rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsPassword |= LAPSPropertyAccess.Read;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsPassword = LAPSPropertyAccess.Read });
                                    }
                                }

                                if ((rights & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsPassword |= LAPSPropertyAccess.Write;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsPassword = LAPSPropertyAccess.Write });
                                    }
                                }
                            }

                            // Is this the [msLAPS-EncryptedPassword] GUID? Could be no access rule specified for this attribute.
                            // Only interested if there is a rule that allows read/write.
                            if (lapsGuids.MSLAPSEncryptedPassword != Guid.Empty && adRule.ObjectType == lapsGuids.MSLAPSEncryptedPassword && adRule.AccessControlType == AccessControlType.Allow)
                            {
                                if ((rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsEncryptedPassword |= LAPSPropertyAccess.Read;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsEncryptedPassword = LAPSPropertyAccess.Read });
                                    }
                                }

                                if ((rights & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsEncryptedPassword |= LAPSPropertyAccess.Write;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsEncryptedPassword = LAPSPropertyAccess.Write });
                                    }
                                }
                            }

                            // Is this the [msLAPS-PasswordExpirationTime] GUID? Could be no access rule specified for this attribute.
                            // Only interested if there is a rule that allows read/write.
                            if (lapsGuids.MSLAPSPasswordExpirationTime != Guid.Empty && adRule.ObjectType == lapsGuids.MSLAPSPasswordExpirationTime && adRule.AccessControlType == AccessControlType.Allow)
                            {
                                if ((rights & ActiveDirectoryRights.ReadProperty) == ActiveDirectoryRights.ReadProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsExpirationTime |= LAPSPropertyAccess.Read;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsExpirationTime = LAPSPropertyAccess.Read });
                                    }
                                }


                                if ((rights & ActiveDirectoryRights.WriteProperty) == ActiveDirectoryRights.WriteProperty)
                                {
                                    if (permissions.ContainsKey(user))
                                    {
                                        permissions[user].MSLapsExpirationTime |= LAPSPropertyAccess.Write;
                                    }
                                    else
                                    {
                                        permissions.Add(user, new LAPSPropertyPermission { UserIdentity = user, MSLapsExpirationTime = LAPSPropertyAccess.Write });
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception reading LAPS property permission.", ex);
                        }
                    }

                    if (permissions.Count > 0)
                    {
                        // Results are sorted by identity name so output is stable regardless of
                        // the order of the rules.
                        return permissions.Values.OrderBy(p => p.UserIdentity).ToList();
                    }

                    return new List<LAPSPropertyPermission>();
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception getting LAPS property permissions.", ex);

                    // Failures while reading rules never escape: callers get an empty list. Only
                    // the schema-GUID and entry failures above throw.
                    return new List<LAPSPropertyPermission>();
                }
            }
        }
    }
}
