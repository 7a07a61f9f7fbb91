/*
 * Looks up Active Directory groups and their user members by sending raw LDAP searches through
 * Connections.LDAP and turning the returned entries into DomainGroup and DomainUser objects. Each
 * public method picks a search root, opens a connection in a using block, builds a filter and
 * limits the search by config.TimeoutMinutes and by size. The search root is the named domain's
 * distinguished name, or the root domain's when no domain is given. The size limit is 1 for single
 * lookups or config.MaxResults for member lists. Attributes are read through DomainPropertyReader,
 * searches that find nothing return null or an empty list, and exceptions are logged and rethrown
 * wrapped in DomainException. Member listing first searches the Global Catalog and retries once
 * over a direct LDAP connection when that search comes back empty.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Text;
using zentenix.log;
using zentenix.activedirectory.Users;

namespace zentenix.activedirectory.Groups {
  /// <summary>
  /// Has no fields, so every call opens and disposes its own connection and calls share no state.
  /// </summary>
  internal class DomainGroupQueryLDAP : DomainGroupQueryBase {
    public override DomainGroup FindGroup(string domain, string sAMAccountName, DomainQueryConfig config) {
      // Asterisks are removed so the name cannot act as a wildcard; for example "Sales*" becomes
      // "Sales". A null name throws here, before the try, so that case is not wrapped in
      // DomainException.
      sAMAccountName = sAMAccountName.Replace("*", "");
      try {
        string searchRoot = null;
        // An empty or whitespace domain falls back to the root domain, so the subtree search then
        // starts from the root domain's naming context.
        if (string.IsNullOrWhiteSpace(domain)) {
          searchRoot = DomainHelper.GetRootDomainDistinguishedName(config);
        }
        else { searchRoot = DomainHelper.GetDomainDistinguishedName(domain, config); }

        using (Connections.LDAP conn = new Connections.LDAP(config)) {
          SearchRequest request = new SearchRequest(searchRoot,
                                                    "(&(objectCategory=group)(sAMAccountName=" + EscapeFilterValue(sAMAccountName) + "))",
                                                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                                                    new string[] { "sAMAccountName", "objectGUID", "distinguishedName" });
          // TimeSpan(hours, minutes, seconds): a TimeoutMinutes of 5 gives a five-minute time
          // limit on the search.
          request.TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
          // At most one entry is requested, since only Entries[0] is read.
          request.SizeLimit = 1;

          SearchResponse response = (SearchResponse)conn.SendSearchRequest(request);
          if (response == null || response.Entries == null || response.Entries.Count == 0) {
            return null;
          }
          SearchResultEntry entry = response.Entries[0];
          if (entry == null || entry.Attributes == null) {
            Log.Write("Failed to read attributes from group object {0}.", LogCat.Debug, entry.DistinguishedName);
            return null;
          }
          else { Log.Write("Found group object {0}.", LogCat.Debug, entry.DistinguishedName); }

          // An entry without a readable sAMAccountName is treated as not found rather than
          // producing a nameless group.
          if (string.IsNullOrWhiteSpace(DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName"))) {
            Log.Write("Failed to read sAMAccountname from group object {0}.", LogCat.Debug, entry.DistinguishedName);
            return null;
          }

          // A blank GUID also yields null, so every DomainGroup returned here carries both a name
          // and a GUID.
          string guid = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID");
          if (string.IsNullOrWhiteSpace(guid)) {
            return null;
          }

          // Domain is the caller's argument as given, so it stays null or blank when the search
          // ran from the root domain.
          return new DomainGroup {
            Name = DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName"),
            Domain = domain,
            GUID = guid,
            DistinguishedName = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName")
          };
        } // using
      }
      catch (Exception ex) {
        // Any failure inside the try is logged and rethrown as DomainException, with the original
        // exception kept as the inner exception.
        Log.WriteException("Exception finding group: {0}", ex, sAMAccountName);
        throw new DomainException("Exception finding group: " + sAMAccountName, ex);
      }
    }

    /// <summary>
    /// Follows the same flow as FindGroup but matches on objectGUID, with the GUID text first
    /// converted by DomainHelper.GuidToLDAPQueryGuid into the form placed in the filter.
    /// </summary>
    public override DomainGroup FindGroupByGUID(string domain, string guid, DomainQueryConfig config) {
      try {
        string searchRoot = null;
        if (string.IsNullOrWhiteSpace(domain)) {
          searchRoot = DomainHelper.GetRootDomainDistinguishedName(config);
        } else { searchRoot = DomainHelper.GetDomainDistinguishedName(domain, config); }
        string ldapGuidString = DomainHelper.GuidToLDAPQueryGuid(guid);

        using (Connections.LDAP conn = new Connections.LDAP(config)) {
          SearchRequest request = new SearchRequest(searchRoot,
                                                    string.Format("(&(objectCategory=group)(objectGUID={0}))", ldapGuidString),
                                                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                                                    new string[] { "sAMAccountName", "objectGUID", "distinguishedName" });
          request.TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
          request.SizeLimit = 1;

          SearchResponse response = (SearchResponse)conn.SendSearchRequest(request);
          if (response == null || response.Entries == null || response.Entries.Count == 0) {
            return null;
          }
          SearchResultEntry entry = response.Entries[0];
          if (entry == null || entry.Attributes == null) {
            Log.Write("Failed to read attributes from group object {0}.", LogCat.Debug, entry.DistinguishedName);
            return null;
          }
          else { Log.Write("Found group object {0}.", LogCat.Debug, entry.DistinguishedName); }

          string samAccountName = DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName");
          if (string.IsNullOrWhiteSpace(samAccountName)) {
            Log.Write("Failed to read sAMAccountname from group object {0}.", LogCat.Debug, entry.DistinguishedName);
            return null;
          }

          string foundGuid = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID");
          if (string.IsNullOrWhiteSpace(foundGuid)) {
            return null;
          }

          // Domain is derived from the found entry's distinguishedName rather than taken from the
          // argument, so a root-domain search still reports the group's own domain.
          string distinguishedName = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName");

          return new DomainGroup {
            Name = samAccountName,
            Domain = DomainHelper.DistinguishedNameToDomainName(distinguishedName),
            GUID = foundGuid,
            DistinguishedName = distinguishedName
          };
        } // using
      }
      catch (Exception ex) {
        Log.WriteException("Exception finding group: {0}", ex, guid);
        throw new DomainException("Exception finding group: " + guid, ex);
      }
    }

    /// <summary>
    /// The public entry point always starts with the Global Catalog attempt.
    /// </summary>
    public override IReadOnlyList<DomainUser> GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config) {
      return GetMembersByDistinguishedName(groupDN, config, false);
    }

    /// <summary>
    /// When tryLdapInsteadOfGc is false the search uses the Global Catalog, and when true it uses a
    /// direct LDAP connection. It is true only on the single retry below, which limits the
    /// recursion to two calls.
    /// </summary>
    private IReadOnlyList<DomainUser> GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config, bool tryLdapInsteadOfGc) {
      Log.Write("DomainGroupLDAP.GetMembersByDistinguishedName({0}, {1})", LogCat.Debug, groupDN, config);

      try {
        // Trusted forests are excluded, so the subtree search covers only the root domain's naming
        // context.
        string searchRoot = DomainHelper.GetRootDomainDistinguishedName(config, includeTrustedForests: false);

        using (Connections.LDAP conn = new Connections.LDAP(config, connectToGC: !tryLdapInsteadOfGc)) {
          // The rule OID 1.2.840.113556.1.4.1941 (in-chain matching) makes memberOf match
          // transitively, so users in nested groups are returned too. The group DN is normalised
          // by ParseAndFormatDistinguishedName before it is inserted.
          SearchRequest request = new SearchRequest(searchRoot,
                                                    "(&(objectCategory=user)(memberOf:1.2.840.113556.1.4.1941:=" + zentenix.activedirectory.LDAP.LdapPath.ParseAndFormatDistinguishedName(groupDN) + "))",
                                                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                                                    new string[] { "sAMAccountName", "objectGUID", "distinguishedName", "mail", "userPrincipalName" });
          request.TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
          // In LDAP a size limit of 0 requests no client-side limit, which leaves only the
          // server's own limit in force.
          request.SizeLimit = config.MaxResults;

          SearchResponse response = (SearchResponse)conn.SendSearchRequest(request);
          if (response == null || response.Entries == null || response.Entries.Count == 0) {
            // An empty Global Catalog result triggers one retry over direct LDAP. An empty result
            // on that retry returns an empty list, not null.
            if (!tryLdapInsteadOfGc) {
              Log.Write("No members found in the group {0}. Trying to fall back on direct LDAP connection instead of Global Catalog.", LogCat.Info, groupDN);
              return GetMembersByDistinguishedName(groupDN, config, tryLdapInsteadOfGc: true);
            }
            Log.Write("No members found in the group {0}.", LogCat.Info, groupDN);
            return new List<DomainUser>();
          }
          // && binds tighter than ||, so this warns when no limit was set and 1000 or more entries
          // came back, or when a limit of at least 1000 was reached. For example, MaxResults 0
          // with 1000 entries warns, while MaxResults 500 with 500 entries does not.
          if (config.MaxResults == 0 && response.Entries.Count >= 1000
              || config.MaxResults >= 1000 && response.Entries.Count >= config.MaxResults) {
            Log.Write("Group member searcher returned {0} results and may be hitting the server limit.", LogCat.Warn, response.Entries.Count);
          }

          List<DomainUser> result = new List<DomainUser>();
          foreach (SearchResultEntry entry in response.Entries) {
            // Entries with no DN or no attributes are only logged and are left out of the result.
            if (entry == null || entry.DistinguishedName == null || entry.Attributes == null) {
              Log.Write("Failed to read attributes from group member object {0}.", LogCat.Debug, entry.DistinguishedName);
            }
            else {
              Log.Write("Found group member object {0}.", LogCat.Debug, entry.DistinguishedName);
              // Each entry has its own try, so a failure reading one member drops only that member
              // and the rest of the list is still built.
              try {
                string samAccountName = DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName");
                if (string.IsNullOrWhiteSpace(samAccountName)) {
                  Log.Write("Failed to read sAMAccountname from group member object {0}.", LogCat.Debug, entry.DistinguishedName);
                  continue;
                }
                string distinguishedName = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName");
                string guid = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID");
                // Email falls back to userPrincipalName when mail is blank. If both are blank, the
                // user is still added with a blank email.
                string email = DomainPropertyReader.ReadEmail(entry.Attributes);
                if (string.IsNullOrWhiteSpace(email)) {
                  email = DomainPropertyReader.ReadString(entry.Attributes, "userPrincipalName");
                  if (string.IsNullOrWhiteSpace(email)) {
                    Log.Write("Could not read 'mail' or 'userPrincipalName' properties from {0}.", LogCat.Warn, samAccountName);
                  }
                }
                // Unlike the group lookups, a member is added even when its GUID or
                // distinguishedName came back blank.
                result.Add(new zentenix.activedirectory.Users.DomainUser(samAccountName, guid, distinguishedName, email));
              }
              catch (Exception ex) {
                Log.WriteDebugException("Exception reading properties of group member: {0}", ex, entry.DistinguishedName);
              }
            }
          }
          return result;
        } // using
      }
      catch (DirectoryOperationException dEx) {
        // Directory errors log the server's result code and message when a response is attached,
        // then are rethrown.
        Log.WriteException("Directory exception getting group members: {0}", dEx, groupDN);
        if (dEx.Response != null) {
          Log.Write("Response: ", LogCat.Info);
          Log.Write("  {0} - {1}", LogCat.Info, dEx.Response.ResultCode, dEx.Response.ErrorMessage);
          // A matching server diagnostic only adds a warning; the exception is still rethrown
          // below.
          if (dEx.Response.ErrorMessage.Contains("DSID-0205199E, problem 12")) {
            Log.Write("Note: This may indicate that the Domain Controller is under heavy load or is experiencing high memory usage.", LogCat.Warn);
          }
        }
        else { Log.Write("Response was not provided.", LogCat.Info); }
        throw new DomainException("Exception getting group members: " + groupDN, dEx);
      }
      catch (Exception ex) {
        // DomainExceptions thrown by the retry call are caught here too, so they are logged and
        // wrapped a second time.
        Log.WriteException("Exception getting group members: {0}", ex, groupDN);
        throw new DomainException("Exception getting group members: " + groupDN, ex);
      }
    }

    /// <summary>
    /// Runs the same search as FindGroup but returns only the distinguished name. Asterisks are not
    /// stripped first, so they are escaped to \2a and match literally.
    /// </summary>
    public override string GetGroupDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config) {
      try {
        string searchRoot = null;
        if (string.IsNullOrWhiteSpace(domain)) {
          searchRoot = DomainHelper.GetRootDomainDistinguishedName(config);
        }
        else { searchRoot = DomainHelper.GetDomainDistinguishedName(domain, config); }

        using (Connections.LDAP conn = new Connections.LDAP(config)) {
          SearchRequest request = new SearchRequest(searchRoot,
                                                    "(&(objectCategory=group)(sAMAccountName=" + EscapeFilterValue(sAMAccountName) + "))",
                                                    System.DirectoryServices.Protocols.SearchScope.Subtree,
                                                    new string[] { "sAMAccountName", "objectGUID", "distinguishedName" });
          request.TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
          request.SizeLimit = 1;

          SearchResponse response = (SearchResponse)conn.SendSearchRequest(request);
          if (response == null || response.Entries == null || response.Entries.Count == 0) {
            return null;
          }
          SearchResultEntry entry = response.Entries[0];
          if (entry == null || entry.Attributes == null) {
            Log.Write("Failed to read attributes from group object {0}.", LogCat.Debug, entry.DistinguishedName);
            return null;
          }
          else { Log.Write("Found group object {0}.", LogCat.Debug, entry.DistinguishedName); }
          // Returns the entry's own DN rather than the distinguishedName attribute, and skips the
          // sAMAccountName and GUID checks that FindGroup makes.
          return entry.DistinguishedName;
        } // using
      }
      catch (Exception ex) {
        Log.WriteException("Exception finding group: {0}", ex, sAMAccountName);
        throw new DomainException("Exception finding group: " + sAMAccountName, ex);
      }
    }

    /// <summary>
    /// Escapes backslash, asterisk, parentheses and NUL as a backslash plus two hex digits, so the
    /// value is matched literally inside a search filter. For example, "a(b)*" becomes
    /// "a\28b\29\2a". Null or empty input is returned unchanged.
    /// </summary>
    internal static string EscapeFilterValue(string value) {
      if (string.IsNullOrEmpty(value)) {
        return value;
      }
      StringBuilder sb = new StringBuilder(value.Length);
      foreach (char c in value) {
        switch (c) {
          // Backslash must be escaped too, or an input backslash would be read as the start of an
          // escape sequence.
          case '\\': sb.Append("\\5c"); break;
          case '*': sb.Append("\\2a"); break;
          case '(': sb.Append("\\28"); break;
          case ')': sb.Append("\\29"); break;
          case '\0': sb.Append("\\00"); break;
          default: sb.Append(c); break;
        }
      }
      return sb.ToString();
    }
  }
}
