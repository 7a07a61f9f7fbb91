/*
 * Declares the contract for querying directory users: lookups by account name or GUID,
 * name-fragment searches over users and groups, single-attribute reads, checks of a user's
 * membership against a list of target groups, and password authentication. Every member takes a
 * DomainQueryConfig, which the shown subclass passes to its connections and reads for result
 * limits and account checks.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using zentenix.activedirectory.Groups;
using zentenix.log;

namespace zentenix.activedirectory.Users
{
    abstract class DomainUserQueryBase
    {
        /// <summary>
        /// These are AuthenticateUser's three outcomes. The principal implementation returns
        /// UserNotFound only when no account matches the name. It returns AuthenticationFailed for
        /// connection errors, failed account-state checks, bad passwords and exceptions.
        /// </summary>
        public enum UserAuthenticationResult
        {
            UserNotFound,
            AuthenticationFailed,
            Success
        }

        public abstract DomainUser FindUser(string domain, string sAMAccountName, DomainQueryConfig config);

        public abstract DomainUser FindUserByGUID(string domain, string guid, DomainQueryConfig config);

        public abstract IReadOnlyList<IDomainObject> SearchForUser(string accountNameSearch, DomainQueryConfig config);

        public abstract string GetUserDistinguishedName(string domain, string sAMAccountName, DomainQueryConfig config);

        public abstract string GetUserEmailAddress(string domain, string sAMAccountName, DomainQueryConfig config);

        public abstract string GetUserDisplayName(string domain, string sAMAccountName, DomainQueryConfig config);

        public abstract DomainUser.DistinguishedNameAndGuid GetUserDistinguishedNameAndGUID(string domain, string sAMAccountName, DomainQueryConfig config);

        public abstract IReadOnlyList<DomainGroup> CheckUserGroupsByGUID(string userDistinguishedName, DomainQueryConfig config, List<DomainUser.DomainGroupInfo> groupInfo);

        public abstract UserAuthenticationResult AuthenticateUser(string domain, string username, string password, DomainQueryConfig config);
    }
}
