using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace zentenix.activedirectory.Computers
{
    /// <summary>
    /// Base class for classes that perform complete, lazy, and partial queries of domain computer accounts. These classes use the System.DirectoryServices namespace, the System.DirectoryServices.Protocols namespace, and the System.DirectoryServices.AccountManagement namespace. 
    /// </summary>
    internal abstract class DomainComputerQueryBase
    {
        #region DomainComputerQueryBase abstract methods

        /// <summary>
        /// Search all of Active Directory for computer accounts that match a specified search term. Search term can be just a generic string or a computer name with wildcard characters. List of computers returned depends on options set.
        /// </summary>
        /// <param name="searchTerm">The search term.</param>
        /// <param name="includeDescription">Whether or not to include computer descriptions in the returned list.</param>
        /// <param name="includeLAPSStatus">Whether or not to include the LAPS status (enabled/disabled) in the returned list.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>List[DomainComputer] including all computer accounts matching search term. "Managed LAPS Attributes" will always be false.</returns>
        public abstract List<DomainComputer> SearchForComputers(string searchTerm, bool includeDescription, bool includeLAPSStatus, DomainQueryConfig config);
        /// <summary>
        /// Used ONLY for listing contents of containers in AD management tools. Returns DomainComputer objects found in specified container. Up to "limit" objects will be returned.
        /// </summary>
        /// <param name="distinguishedName">The full distinguished name of the container to retrieve items from.</param>
        /// <param name="start">The starting index.</param>
        /// <param name="limit">The maximum number of objects to return.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>List of DomainComputer objects.</returns>
        public abstract IReadOnlyList<DomainComputer> GetComputersForContainerByPath(string distinguishedName, int start, int limit, DomainQueryConfig config, out int approximateTotal);
        /// <summary>
        /// Search for all items with a specified Active Directory GUID and return item's name and distinguished container path.
        /// </summary>
        /// <param name="computerGUID">The GUID of the item to find.</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="computerName">If found, the name of the item with the specified GUID.</param>
        /// <param name="computerDistinguishedName">If found, the full distinguished name of the computer with the specified GUID.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the method succeeds.</returns>
        public abstract bool GetComputerDetailsByGUID(string computerGUID, string containerDN, out string computerName, out string computerDistinguishedName, DomainQueryConfig config);
        /// <summary>
        /// Obtain the name of the computer with a specified full distinguished name.
        /// </summary>
        /// <param name="computerDN">The full distinguished name of the computer.</param>
        /// <param name="computerName">The computer name, if found.</param>
        /// <param name="computerGuid">The GUID of the computer, if found.</param>
        /// <param name="containerDistinguishedName">The full distinguished name of the container the computer is located in, if found.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the method succeeds.</returns>
        public abstract bool GetComputerDetailsByDistinguishedName(string computerDN, out string computerName, out string computerGuid, out string containerDistinguishedName, DomainQueryConfig config);
        /// <summary>
        /// Obtain full details for a single computer including current LAPS password and expiry time if accessible by the current credentials. Search for all items with a specified Active Directory GUID and return item details.
        /// </summary>
        /// <param name="computerGUID">The GUID of the item to find.</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>DomainComputer representing the computer with the specified GUID. Null if no object was found with the GUID.</returns>
        public abstract DomainComputer GetComputerFullDetailsByGUID(string computerGUID, string containerDN, DomainQueryConfig config);
        /// <summary>
        /// Provided the GUID of a computer account, retrieve its hostname, accountName, LAPS password, expiry for the LAPS password, and the source of the LAPS password.
        /// </summary>
        /// <param name="computerGuid">The GUID of the computer.</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="hostname">The hostname of the computer if found.</param>
        /// <param name="accountName">The account name of the computer if found.</param>
        /// <param name="lapsPassword">The LAPS password of the computer if found.</param>
        /// <param name="expiry">The LAPS password expiry for the computer if found.</param>
        /// <param name="source">The source of the LAPS password. External LAPS takes priority over LAPS Automatically Managed passwords.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the method succeeds.</returns>
        public abstract bool GetComputerLAPSPasswordAndExpiryByPath(string computerGuid, string containerDN, out string hostname, out string accountName, out string lapsPassword, out DateTime expiry, out PasswordSource source, DomainQueryConfig config);
        /// <summary>
        /// Search for all items with a specified Active Directory GUID and return item's distinguished name.
        /// </summary>
        /// <param name="computerGuid">The GUID of the item to find.</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="distinguishedName">If found, the full distinguished name of the item with the specified GUID.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the method succeeds.</returns>
        public abstract bool GetComputerDistinguishedNameByPath(string computerGuid, string containerDN, out string distinguishedName, DomainQueryConfig config);
        /// <summary>
        /// Retrieve just the Bitlocker Recovery Key associated with the computer with the specified GUID.
        /// </summary>
        /// <param name="computerGuid">The computer's GUID to lookup</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="recoveryKey">The computer's most recent Bitlocker Recovery Key</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the method succeeds.</returns>
        public abstract bool GetComputerBitlockerRecoveryKeyByPath(string computerGuid, string containerDN, out string recoveryKey, DomainQueryConfig config);
        /// <summary>
        /// Get the Bitlocker Recovery Key and Volume Info by providing the GUID of the target computer account.
        /// </summary>
        /// <param name="computerGuid">The GUID of the target computer.</param>
        /// <param name="containerDN">Set to null will search entire domain for the GUID. Otherwise will search the specified container.</param>
        /// <param name="maxResults">The maximum number of volumes (with recovery keys) to return.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>Bitlocker Recovery Informaiton including computer hostname, DistinguishedName, and all info about volumes.</returns>
        public abstract BitlockerRecoveryInformation GetComputerBitlockerRecoveryInformationByPath(string computerGuid, string containerDN, int maxResults, DomainQueryConfig config);
        /// <summary>
        /// Provide the full distinguished name of a user and retrieve all computers the user has been delegated LAPS authority to manage.
        /// </summary>
        /// <param name="userDistinguishedName">The full distinguished name of the user to lookup.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>List of DomainComputers managed by the user specified in "userDistinguishedName"</returns>
        public abstract IReadOnlyList<DomainComputer> GetComputersManagedByUser(string userDistinguishedName, DomainQueryConfig config);
        /// <summary>
        /// Determine if a computer account can be managed by a user. Provide the GUID of the computer and the distinguished name of the user.
        /// </summary>
        /// <param name="computerGuid">The computer to check for LAPS management.</param>
        /// <param name="userDistinguishedName">The full distinguished name of the user.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if user has delegated rights to manage the computer.</returns>
        public abstract bool IsComputerManagedByUser(string computerGuid, string userDistinguishedName, DomainQueryConfig config);
        /// <summary>
        /// List of computers and passwords for cache loading.
        /// </summary>
        /// <param name="lastCheck">DateTime of last check only return password changed since value</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>Read-only list of password cache data.</returns>
        public abstract IReadOnlyList<PasswordCacheData> GetChangedComputersForCache(DateTime lastCheck, DomainQueryConfig config);
        /// <summary>
        /// Returns all computer accounts within searchBaseDN where msLAPS-Password and ms-Mcs-AdmPwd are empty. 
        /// Max 10000 returned.
        /// </summary>
        /// <param name="searchBaseDN">null will search entire domain. Otherwise will search the specified container.</param>
        /// <param name="excludeNonWindows">True filters out non-windows computer objects.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <param name="start">The starting position of the returned list for pagination.</param>
        /// <param name="limit">The maximum number of items to return which is used with start for pagination.</param>
        /// <returns>ReportComputerInfoList</returns>
        public abstract DomainComputer.ReportComputerInfoList GetComputersWithNoLAPSPassword(string searchBaseDN, bool excludeNonWindows, DomainQueryConfig config, int start, int limit);
        /// <summary>
        /// Returns all computer accounts within searchBaseDN where msLAPS-PasswordExpirationTime or  ms-Mcs-AdmPwdExpirationTime is in the past.
        /// Max 10000 returned.
        /// </summary>
        /// <param name="searchBaseDN">null will search entire domain. Otherwise will search the specified container.</param>
        /// <param name="excludeNonWindows">True filters out non-windows computer objects.</param>
        /// <param name="minimumTimeSinceExpiry">The minimum amount of time since expiry to report on.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <param name="start">The starting position of the returned list for pagination.</param>
        /// <param name="limit">The maximum number of items to return which is used with start for pagination.</param>
        /// <returns>ReportComputerInfoList</returns>
        public abstract DomainComputer.ReportComputerInfoList GetComputersWithExpiredLAPSPassword(string searchBaseDN, bool excludeNonWindows, TimeSpan minimumTimeSinceExpiry, DomainQueryConfig config, int start, int limit);
        /// <summary>
        /// Attempts to retrieve the specified computer using a limited scope LDAP query. Ideally used when user has limited access to the specified container, which does not give rights to read high level properties of the container.
        /// </summary>
        /// <param name="computerGuid">The computer objectGUID.</param>
        /// <param name="containerDn">The full distinguished name of the parent container.</param>
        /// <param name="config">The DomainQueryConfig instance containing the domain LDAP path and credentials.</param>
        /// <returns>True if the computer with the specified GUID directly exists as a child of the specified container.</returns>
        public abstract bool ComputerExists(string computerGuid, string containerDn, DomainQueryConfig config);

        #endregion

        #region Protected Methods
        /// <summary>
        /// Adjust the start and limit parameters to fit the bounds of the number of total objects returned.
        /// </summary>
        /// <param name="count">Total object count.</param>
        /// <param name="start">The desired start.</param>
        /// <param name="limit">The desired limit.</param>
        protected void AdjustStartLimit(int count, ref int start, ref int limit)
        {
            // Clamping happens only when both the page size and the total are positive. If limit
            // is zero or negative, or count is zero or negative, start and limit come back exactly
            // as passed in, so callers must handle an empty result or a non-positive limit
            // themselves.
            if (limit > 0 && count > 0)
            {
                // A start at or past the end is pulled back to the last item rather than producing
                // an empty page, so a request beyond the end still returns one object. For
                // example, count 50 with start 60 gives start 49.
                if (start >= count)
                    start = count - 1;

                // Because count is positive here, count - 1 is never negative. This check
                // therefore only matters when the caller passed a negative start, which is raised
                // to the first item.
                if (start < 0)
                    start = 0;

                // This must run after both start clamps, so that start lies in 0..count-1 and the
                // trimmed limit falls in 1..count. For example, count 50, start 45 and limit 10
                // give limit 5, and the page covers items 45 through 49.
                if (start + limit > count)
                    limit = count - start;
            }
        }
        #endregion
    }
    /// <summary>
    /// Represents computer password cache data.
    /// </summary>
    public class PasswordCacheData
    {
        /// <summary>
        /// The GUID of the computer account in the directory.
        /// </summary>
        public string GUID { get; set; }
        /// <summary>
        /// The computer's LAPS password.
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// The expiry time of the computer's LAPS password.
        /// </summary>
        public DateTime Expiry { get; set; }
        /// <summary>
        /// The hostname of the computer.
        /// </summary>
        public string Hostname { get; set; }
        /// <summary>
        /// The full distinguished namne of the container holding the computer account.
        /// </summary>
        public string ContainerDistinguishedName { get; set; }
    }
}
