/*
 * Builds LDAP filters for user accounts and sends them through Connections.LDAP. Search is the
 * single place that picks the search root, sets the time and size limits and drops entries without
 * attributes. FindEntry narrows Search to one entry, and ToUser maps an entry onto a DomainUser,
 * so the lookups differ mainly in their filter and in how errors reach the caller. The
 * distinguished-name, e-mail and display-name getters each run a full FindUser. AuthenticateUser
 * reads the account's attributes first and only then opens a second connection bound with the
 * user's own credentials.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using zentenix.activedirectory.Groups;
using zentenix.log;

namespace zentenix.activedirectory.Users {
  /// <summary>
  /// User lookups over protocol-level LDAP requests, in the manner of DomainGroupQueryLDAP. Lookups
  /// return null when the account is missing; failures are logged and wrapped in DomainException,
  /// except AuthenticateUser, which reports them as AuthenticationFailed.
  /// </summary>
  internal class DomainUserQueryLDAP : DomainUserQueryBase {
    /// <summary>
    /// Attributes that code here reads by name all appear in this list. A server returns only the
    /// attributes a search requests, so any new attribute must be added here before code can read
    /// it.
    /// </summary>
    private static readonly string[] USER_ATTRIBUTES = new string[] { "sAMAccountName", "objectGUID", "distinguishedName", "mail", "userPrincipalName", "displayName", "userAccountControl", "accountExpires", "lockoutTime", "objectClass" };

    /// <summary>
    /// {0} takes one extra clause that is ANDed with the person and user tests. For example,
    /// "(sAMAccountName=x)" gives
    /// "(&amp;(objectCategory=person)(objectClass=user)(sAMAccountName=x))".
    /// </summary>
    private const string USER_FILTER = "(&(objectCategory=person)(objectClass=user){0})";

    /// <summary>
    /// Returns the entries matching the filter below the domain's root, or below the forest root
    /// domain when no domain is given. A sizeLimit of 0 leaves the limit to the server.
    /// </summary>
    private static List<SearchResultEntry> Search(string domain, string filter, int sizeLimit, DomainQueryConfig config) {
      string searchRoot = null;
      // The "DC=" test below ignores case, so "dc=example,dc=com" is also used as a search root as
      // it stands.
      if (string.IsNullOrWhiteSpace(domain)) {
        searchRoot = DomainHelper.GetRootDomainDistinguishedName(config);
      }
      else if (domain.IndexOf("DC=", StringComparison.OrdinalIgnoreCase) >= 0) { searchRoot = domain; }
      else { searchRoot = DomainHelper.GetDomainDistinguishedName(domain, config); }

      using (Connections.LDAP conn = new Connections.LDAP(config)) {
        SearchRequest request = new SearchRequest(searchRoot, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, USER_ATTRIBUTES);
        request.TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0);
        request.SizeLimit = sizeLimit;

        // A null response or entry collection gives an empty list rather than an exception, so
        // callers only have to handle an empty result.
        SearchResponse response = conn.SendSearchRequest(request);
        if (response == null || response.Entries == null) {
          return new List<SearchResultEntry>();
        }
        // Entries with null attributes are dropped here, so every entry a caller sees has an
        // attribute collection to read from.
        return response.Entries.Cast<SearchResultEntry>().Where(e => e != null && e.Attributes != null).ToList();
      }
    }

    private static SearchResultEntry FindEntry(string domain, string filter, DomainQueryConfig config) {
      // Only the first match is ever used. Callers treat an empty result as a missing account and
      // return null.
      return Search(domain, filter, 1, config).FirstOrDefault();
    }

    /// <summary>
    /// The mail attribute wins; a UPN is used as the address only when it contains "@".
    /// </summary>
    private static DomainUser ToUser(SearchResultEntry entry, string domain) {
      string dn = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName");
      string email = DomainPropertyReader.ReadEmail(entry.Attributes);
      // When the mail lookup yields nothing, the UPN stands in only if it contains "@". A UPN
      // without "@" leaves Email null rather than holding a bare name.
      if (string.IsNullOrWhiteSpace(email)) {
        email = DomainPropertyReader.ReadString(entry.Attributes, "userPrincipalName");
        if (string.IsNullOrWhiteSpace(email) || !email.Contains("@")) { email = null; }
      }
      return new DomainUser {
        Name = DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName"),
        Domain = string.IsNullOrWhiteSpace(domain) ? DomainHelper.DistinguishedNameToDomainName(dn) : domain,
        GUID = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID"),
        DistinguishedName = dn,
        DisplayName = DomainPropertyReader.ReadString(entry.Attributes, "displayName"),
        Email = email
      };
    }

    private static DomainUser FindByName(string domain, string sAMAccountName, DomainQueryConfig config) {
      // Asterisks are removed and the rest passed through DomainGroupQueryLDAP.EscapeFilterValue
      // before going into the filter. A null name throws here, and FindUser turns that into a
      // DomainException.
      SearchResultEntry entry = FindEntry(domain, string.Format(USER_FILTER, "(sAMAccountName=" + DomainGroupQueryLDAP.EscapeFilterValue(sAMAccountName.Replace("*", "")) + ")"), config);
      return entry == null ? null : ToUser(entry, domain);
    }

    public override DomainUser FindUser(string domain, string sAMAccountName, DomainQueryConfig config) {
      try {
        return FindByName(domain, sAMAccountName, config);
      }
      catch (Exception ex) {
        Log.WriteException("Exception finding user: {0}/{1}", ex, domain, sAMAccountName);
        // Every failure is logged and rethrown as DomainException with the original as its inner
        // exception. A missing user is not a failure: it returns null.
        throw new DomainException("Exception finding user: " + sAMAccountName, ex);
      }
    }

    public override DomainUser FindUserByGUID(string domain, string guid, DomainQueryConfig config) {
      try {
        // The GUID text is converted by DomainHelper.GuidToLDAPQueryGuid before it goes into the
        // filter. The domain argument picks the search root, but the returned Domain is taken from
        // the entry's DN.
        SearchResultEntry entry = FindEntry(domain, string.Format(USER_FILTER, "(objectGUID=" + DomainHelper.GuidToLDAPQueryGuid(guid) + ")"), config);
        return entry == null ? null : ToUser(entry, null);
      }
      catch (Exception ex) {
        Log.WriteException("Exception finding user: {0}/{1}", ex, domain, guid);
        throw new DomainException("Exception finding user: " + guid, ex);
      }
    }

    /// <summary>
    /// Searches every enabled domain for users and groups whose account name contains the search
    /// text; groups come back as DomainGroup.
    /// </summary>
    public override IReadOnlyList<IDomainObject> SearchForUser(string accountNameSearch, DomainQueryConfig config) {
      Log.Write("DomainUserLDAP.SearchForUser({0}, {1})", LogCat.Debug, accountNameSearch, config);
      // The text is trimmed, stripped of asterisks and later wrapped in one pair of wildcards. For
      // example, "adm" matches any account name containing adm.
      accountNameSearch = accountNameSearch.Replace("*", "").Trim();
      List<IDomainObject> results = new List<IDomainObject>();
      try {
        foreach (DomainInfo domainInfo in DomainInfo.GetCachedDomains(config, config.EnableMultiForestAuthentication)) {
          string filter = "(&(|(&(objectCategory=person)(objectClass=user))(objectCategory=group))(sAMAccountName=*" + DomainGroupQueryLDAP.EscapeFilterValue(accountNameSearch) + "*))";
          // MaxResults serves twice: as the size limit of each domain's search and as the overall
          // cap. With MaxResults 50 and domains returning 30 and 40 entries, the first 20 entries
          // of the second domain are added and the method returns on the 21st. MaxResults 0 sets
          // neither limit.
          foreach (SearchResultEntry entry in Search(domainInfo.DistinguishedName, filter, config.MaxResults, config)) {
            if (config.MaxResults > 0 && results.Count >= config.MaxResults) {
              return results;
            }
            DomainUser user = ToUser(entry, domainInfo.Name);
            // An entry counts as a group when any objectClass value equals "group", ignoring case.
            // It is then copied into a DomainGroup with the four fields ToUser already read; every
            // other entry is returned as a DomainUser.
            if (entry.Attributes["objectClass"].GetValues(typeof(string)).Cast<string>().Contains("group", StringComparer.OrdinalIgnoreCase)) {
              results.Add(new DomainGroup { Name = user.Name, Domain = user.Domain, GUID = user.GUID, DistinguishedName = user.DistinguishedName });
            }
            else { results.Add(user); }
          }
        }
        return results;
      }
      catch (Exception ex) {
        Log.WriteException("Exception searching for user: {0}", ex, accountNameSearch);
        throw new DomainException("Exception searching for user: " + accountNameSearch, ex);
      }
    }

    public override string GetUserDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config) {
      return FindUser(domain, sAMAccountName, config)?.DistinguishedName;
    }

    public override string GetUserEmailAddress(string domain, string sAMAccountName, DomainQueryConfig config) {
      return FindUser(domain, sAMAccountName, config)?.Email;
    }

    public override string GetUserDisplayName(string domain, string sAMAccountName, DomainQueryConfig config) {
      return FindUser(domain, sAMAccountName, config)?.DisplayName;
    }

    public override DomainUser.DistinguishedNameAndGuid GetUserDistinguishedNameAndGUID(string domain, string sAMAccountName, DomainQueryConfig config) {
      DomainUser user = FindUser(domain, sAMAccountName, config);
      return user == null ? null : new DomainUser.DistinguishedNameAndGuid { DistinguishedName = user.DistinguishedName, GUID = user.GUID };
    }

    /// <summary>
    /// One search in the user's domain with the in-chain matching rule finds every group the
    /// user belongs to, nested ones included; those whose GUID is in groupInfo are returned.
    /// </summary>
    public override IReadOnlyList<DomainGroup> CheckUserGroupsByGUID(string userDistinguishedName, DomainQueryConfig config, List<DomainUser.DomainGroupInfo> groupInfo) {
      if (groupInfo == null || groupInfo.Count == 0) {
        return new List<DomainGroup>();
      }
      try {
        // Comparing Guid values rather than strings makes case and brace differences in the GUID
        // text irrelevant. A groupInfo GUID that does not parse throws FormatException, which is
        // wrapped like any other failure.
        HashSet<Guid> groupSet = new HashSet<Guid>(groupInfo.Select(d => new Guid(d.GUID)));
        // The user's DN is escaped because a DN may hold characters, such as parentheses, that
        // would otherwise close the filter clause early.
        string filter = "(&(objectCategory=group)(member:1.2.840.113556.1.4.1941:=" + DomainGroupQueryLDAP.EscapeFilterValue(userDistinguishedName) + "))";
        List<DomainGroup> results = new List<DomainGroup>();
        // The search starts from the root derived from the user's own DN and has no size limit set
        // here, so only groups under that root are seen.
        foreach (SearchResultEntry entry in Search(DomainHelper.GetRootDistinguishedName(userDistinguishedName), filter, 0, config)) {
          string guid = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID");
          // Entries without an objectGUID are skipped. The Domain of each returned group comes
          // from its DN through the DomainGroup constructor.
          if (!string.IsNullOrWhiteSpace(guid) && groupSet.Contains(new Guid(guid))) {
            Log.Write("Found match for group {0}.", LogCat.Debug, guid);
            results.Add(new DomainGroup(DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName"), guid, DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName")));
          }
        }
        return results;
      }
      catch (Exception ex) {
        Log.WriteException("Exception checking user's groups: {0}", ex, userDistinguishedName);
        throw new DomainException("Exception checking user's groups: " + userDistinguishedName, ex);
      }
    }

    /// <summary>
    /// The account is looked up first so that expired, locked and disabled accounts are refused
    /// before the password is checked by binding as the user.
    /// </summary>
    public override UserAuthenticationResult AuthenticateUser(string domain, string username, string password, DomainQueryConfig config) {
      try {
        SearchResultEntry entry = FindEntry(domain, string.Format(USER_FILTER, "(sAMAccountName=" + DomainGroupQueryLDAP.EscapeFilterValue(username.Replace("*", "")) + ")"), config);
        // A missing account returns UserNotFound without any bind, so a wrong name and a wrong
        // password give different results.
        if (entry == null) {
          Log.Write("Failed to find user {0}/{1} for authentication.", LogCat.Error, domain, username);
          return UserAuthenticationResult.UserNotFound;
        }

        // accountExpires of 0 or Int64.MaxValue means never.
        long accountExpires = DomainPropertyReader.ReadInt64(entry.Attributes, "accountExpires");
        // accountExpires is a Windows file time (100-nanosecond ticks since 1601 UTC) and is
        // compared with the current UTC time. BypassExpiredAccountCheck in the config skips this
        // test entirely.
        if (!config.BypassExpiredAccountCheck && accountExpires > 0 && accountExpires < long.MaxValue && DateTime.FromFileTimeUtc(accountExpires) < DateTime.UtcNow) {
          Log.Write("User account {0}/{1} cannot be authenticated as it has expired.", LogCat.Error, domain, username);
          return UserAuthenticationResult.AuthenticationFailed;
        }

        // Any positive lockoutTime refuses the login, whatever value it holds.
        if (DomainPropertyReader.ReadInt64(entry.Attributes, "lockoutTime") > 0) {
          Log.Write("User account {0}/{1} cannot be authenticated as it has a Lockout Time assigned to it.", LogCat.Error, domain, username);
          return UserAuthenticationResult.AuthenticationFailed;
        }

        // The disabled bit is tested against userAccountControl with
        // DomainUser.UAC_ACCOUNT_DISABLED. All three refusals return AuthenticationFailed, the
        // same result as a wrong password, and differ only in the log.
        if ((DomainPropertyReader.ReadInt32(entry.Attributes, "userAccountControl") & DomainUser.UAC_ACCOUNT_DISABLED) == DomainUser.UAC_ACCOUNT_DISABLED) {
          Log.Write("User account {0}/{1} cannot be authenticated as it is disabled.", LogCat.Error, domain, username);
          return UserAuthenticationResult.AuthenticationFailed;
        }

        // Binds as the account (user@domain of its DN) with the given password.
        string dn = DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName");
        // A copy of config is made through its copy constructor, with only Username and Password
        // replaced. The name is sAMAccountName@domain, and the domain part comes from the
        // account's DN rather than from the domain argument.
        DomainQueryConfig userConfig = new DomainQueryConfig(config) { Username = DomainPropertyReader.ReadString(entry.Attributes, "sAMAccountName") + "@" + DomainHelper.DistinguishedNameToDomainName(dn), Password = password };
        using (Connections.LDAP conn = new Connections.LDAP(userConfig)) {
          // An empty or null password always yields AuthenticationFailed, whatever the connection
          // reports. Otherwise Connected decides, and the connection is disposed either way.
          return !string.IsNullOrEmpty(password) && conn.Connected ? UserAuthenticationResult.Success : UserAuthenticationResult.AuthenticationFailed;
        }
      }
      catch (Exception ex) {
        Log.WriteException("Exception authenticating user {0}/{1} with LDAP.", ex, domain, username);
        return UserAuthenticationResult.AuthenticationFailed;
      }
    }
  }
}
