/*
 * Answers the same group queries through System.DirectoryServices.AccountManagement, opening a
 * Connections.PrincipalConnection on each call and resolving groups with
 * GroupPrincipal.FindByIdentity. Every method checks conn.Connected first and returns null when no
 * context was opened. Exceptions are logged and swallowed, so callers receive null instead of a
 * DomainException. Member listing expands nested groups and keeps only user principals that have a
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using zentenix.activedirectory.LDAP;
using zentenix.activedirectory.Users;
using zentenix.log;

namespace zentenix.activedirectory.Groups {
  internal class DomainGroupQueryPrincipal : DomainGroupQueryBase {
    public override DomainGroup FindGroup(string domain, string sAMAccountName, DomainQueryConfig config) {
      // Asterisks are removed so FindByIdentity looks up the literal name. A null name throws
      // here, before the try, and is not caught.
      sAMAccountName = sAMAccountName.Replace("*", "");
      try {
        using (Connections.PrincipalConnection conn = new Connections.PrincipalConnection(domain, null, config, false)) {
          if (!conn.Connected) {
            Log.Write("Failed to connect to domain context.", LogCat.Warn);
            return null;
          }

          // The GroupPrincipal is disposed when the using ends, so its values are copied into the
          // DomainGroup before returning.
          using (GroupPrincipal grp = GroupPrincipal.FindByIdentity(conn.Context, IdentityType.SamAccountName, sAMAccountName)) {
            if (grp == null) {
              Log.Write("Failed to find group principal.", LogCat.Warn);
              return null;
            }

            // Format "D" gives the hyphenated 8-4-4-4-12 hex form. A null Guid leaves GUID null.
            return new DomainGroup {
              Name = grp.SamAccountName,
              Domain = domain,
              GUID = grp.Guid?.ToString("D"),
              DistinguishedName = grp.DistinguishedName
            };
          }
        }
      }
      catch (Exception ex) {
        // Failures return null, so a missing group and an error look the same to the caller.
        Log.WriteException("Exception finding group {0}/{1}.", ex, domain, sAMAccountName);
        return null;
      }
    }

    public override DomainGroup FindGroupByGUID(string domain, string guid, DomainQueryConfig config) {
      try {
        using (Connections.PrincipalConnection conn = new Connections.PrincipalConnection(domain, null, config, false)) {
          if (!conn.Connected) {
            Log.Write("Failed to connect to domain context.", LogCat.Warn);
            return null;
          }

          using (GroupPrincipal grp = GroupPrincipal.FindByIdentity(conn.Context, IdentityType.Guid, guid)) {
            if (grp == null) {
              Log.Write("Failed to find group principal.", LogCat.Warn);
              return null;
            }

            // Domain is derived from the group's distinguished name, not from the domain argument.
            return new DomainGroup {
              Name = grp.SamAccountName,
              Domain = DomainHelper.DistinguishedNameToDomainName(grp.DistinguishedName),
              GUID = grp.Guid?.ToString("D"),
              DistinguishedName = grp.DistinguishedName
            };
          }
        }
      }
      catch (Exception ex) {
        Log.WriteException("Exception finding group by GUID: {0} {1}.", ex, domain, guid);
        return null;
      }
    }

    public override IReadOnlyList<DomainUser> GetMembersByDistinguishedName(string groupDistinguishedName, DomainQueryConfig config) {
      try {
        // The connection target is derived from the group's own DN, so no domain argument is
        // needed.
        string forestRoot = DomainHelper.GetRootDistinguishedName(groupDistinguishedName);
        using (Connections.PrincipalConnection conn = new Connections.PrincipalConnection(null,
                                                                                          forestRoot,
                                                                                          config,
                                                                                          !config.EnableMultiForestAuthentication)) {
          if (!conn.Connected) {
            Log.Write("Failed to connect to domain context.", LogCat.Warn);
            // A failed connection returns null, while a group that cannot be found returns an
            // empty list, so callers can tell the two cases apart.
            return null;
          }
          using (GroupPrincipal grp = GroupPrincipal.FindByIdentity(conn.Context, IdentityType.DistinguishedName, groupDistinguishedName)) {
            if (grp == null) {
              Log.Write("Failed to open Group Principal with Distinguished Name '{0}'.", LogCat.Warn, groupDistinguishedName);
              return new List<zentenix.activedirectory.Users.DomainUser>();
            }
            // GetMembers(true) expands nested groups recursively. The returned set is disposed
            // when the using ends.
            using (var members = grp.GetMembers(true)) {
              var result = new List<zentenix.activedirectory.Users.DomainUser>();
              // Only UserPrincipal members are kept; other principal types are filtered out by the
              // type test.
              foreach (UserPrincipal member in members.Where(m => m is System.DirectoryServices.AccountManagement.UserPrincipal)) {
                if (!member.Guid.HasValue) {
                  Log.Write("Group member {0} does not have a GUID. Skipping.", LogCat.Debug, member.SamAccountName);
                  continue;
                }
                Log.Write("Found group member object {0}.", LogCat.Debug, member.DistinguishedName);
                string email = null;
                if (!string.IsNullOrWhiteSpace(member.EmailAddress)) {
                  email = member.EmailAddress;
                }
                else if (!string.IsNullOrWhiteSpace(member.UserPrincipalName) && member.UserPrincipalName.Contains("@")) {
                  email = member.UserPrincipalName;
                }
                result.Add(new zentenix.activedirectory.Users.DomainUser(member.SamAccountName, member.Guid.Value.ToString("D"), member.DistinguishedName, email));
              }
              // An empty result is logged and replaced by a new empty list.
              if (result.Count == 0) {
                Log.Write("No members found in the group {0}.", LogCat.Info, groupDistinguishedName);
                return new List<zentenix.activedirectory.Users.DomainUser>();
              }
              return result;
            }
          }
        }
      }
      catch (Exception ex) {
        // Errors, including those thrown while enumerating members, return null instead of a
        // partial list.
        Log.WriteException("Exception getting group members.", ex);
        return null;
      }
    }

    /// <summary>
    /// Looks up by sAMAccountName without stripping asterisks and returns only the distinguished
    /// name, or null.
    /// </summary>
    public override string GetGroupDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config) {
      try {
        using (Connections.PrincipalConnection conn = new Connections.PrincipalConnection(domain, null, config, false)) {
          if (!conn.Connected) {
            Log.Write("Failed to connect to domain context.", LogCat.Warn);
            return null;
          }

          using (GroupPrincipal grp = GroupPrincipal.FindByIdentity(conn.Context, IdentityType.SamAccountName, sAMAccountName)) {
            if (grp == null) {
              Log.Write("Failed to find group principal.", LogCat.Warn);
              return null;
            }
            return grp.DistinguishedName;
          }
        }
      }
      catch (Exception ex) {
        Log.WriteException("Exception getting group distinguished name: {0}/{1}.", ex, domain, sAMAccountName);
        return null;
      }
    }
  }
}
