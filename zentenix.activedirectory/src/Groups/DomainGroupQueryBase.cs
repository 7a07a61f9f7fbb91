/*
 * Abstract contract for group lookups: find a group by account name or by GUID, resolve a group's
 * distinguished name, and list the users that belong to a group given by its distinguished name.
 * The domain argument may be null in every lookup that takes one.
 */
using System.Collections.Generic;

using zentenix.activedirectory.Users;

namespace zentenix.activedirectory.Groups
{
    internal abstract class DomainGroupQueryBase
    {
        public abstract DomainGroup? FindGroup(string? domain, string sAMAccountName, DomainQueryConfig config);
        public abstract DomainGroup? FindGroupByGUID(string? domain, string guid, DomainQueryConfig config);
        public abstract IReadOnlyList<DomainUser>? GetMembersByDistinguishedName(string groupDN, DomainQueryConfig config);
        public abstract string? GetGroupDistinguishedName(string? domain, string sAMAccountName, DomainQueryConfig config);
    }
}
