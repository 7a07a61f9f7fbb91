using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using zentenix.activedirectory.Connections;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// The DirectorySearcher variant of the computer queries is not in the source; the flags that
    /// select it (the ComputerDefault) are served by the LDAP computer queries, the fullest set.
    /// </summary>
    internal class DomainComputerQueryDirectorySearcher : DomainComputerQueryLDAP
    {
        /// <summary>
        /// The password cache's query, which always comes here: the computers of the preferred domain
        /// changed since lastCheck (UTC), each read as the LDAP password lookup reads it; computers
        /// without a password are left out.
        /// </summary>
        public override IReadOnlyList<PasswordCacheData> GetChangedComputersForCache(DateTime lastCheck, DomainQueryConfig config)
        {
            var changed = new List<PasswordCacheData>();
            using (Connections.LDAP ldapConn = new Connections.LDAP(config))
            {
                SearchRequest searchRequest = new SearchRequest(
                    DomainHelper.GetPreferredTopLevelDomainDistinguishedName(config),
                    string.Format("(&(objectClass=computer)(whenChanged>={0:yyyyMMddHHmmss}.0Z))", lastCheck),
                    SearchScope.Subtree,
                    new[] { "objectGUID", "distinguishedName" })
                {
                    TimeLimit = new TimeSpan(0, config.TimeoutMinutes, 0),
                    SizeLimit = config.MaxResults
                };
                SearchResponse response = ldapConn.SendSearchRequest(searchRequest);
                foreach (SearchResultEntry entry in response.Entries)
                {
                    string guid = DomainPropertyReader.ReadGUID(entry.Attributes, "objectGUID");
                    string containerDN = DomainHelper.GetParentDistinguishedName(DomainPropertyReader.ReadString(entry.Attributes, "distinguishedName"));
                    if (GetComputerLAPSPasswordAndExpiryByPath(guid, containerDN, out string hostname, out _, out string password, out DateTime expiry, out _, config) && !string.IsNullOrEmpty(password))
                    {
                        changed.Add(new PasswordCacheData() { GUID = guid, Hostname = hostname, Password = password, Expiry = expiry, ContainerDistinguishedName = containerDN });
                    }
                }
            }
            return changed;
        }
    }
}
