using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using zentenix.log;
using System.Collections.Concurrent;

namespace zentenix.activedirectory
{
    /// <summary>
    /// Defines bit options used by domain related classes to configure different options for use when retrieving domain information.
    /// </summary>
    [Flags]
    public enum DomainFlags
    {
        /// <summary>
        /// Default behavior.
        /// </summary>
        None = 0,
        /// <summary>
        /// [P1] Active Directory domain instances can use LDAP connections for retrieving domain information.
        /// </summary>
        P1LDAP = 0x01,
        /// <summary>
        /// Active Directory domain instances can use DirectorySearcher connections for retrieving domain information.
        /// </summary>
        P1DirectorySearcher = 0x02,
        /// <summary>
        /// Active Directory domain instances can use AccountManagement connections for retrieving domain information.
        /// </summary>
        P1Principals = 0x04,
        /// <summary>
        /// [P2] Active Directory domain instances can use LDAP connections for retrieving domain information.
        /// </summary>
        P2LDAP = 0x08,
        /// <summary>
        /// Active Directory domain instances can use DirectorySearcher connections for retrieving domain information.
        /// </summary>
        P2DirectorySearcher = 0x10,
        /// <summary>
        /// Active Directory domain instances can use AccountManagement connections for retrieving domain information.
        /// </summary>
        P2Principals = 0x20,

        // composite options

        /// <summary>
        /// Default behavior for Group retrieval.
        /// </summary>
        GroupDefault = 0x02,                                
        /// <summary>
        /// Default behavior for User retrieval.
        /// </summary>
        UserDefault = 0x02,
        /// <summary>
        /// Default behavior for Computer retrieval.
        /// </summary>
        ComputerDefault = 0x02,

        // names the service (zentenix.lapsui.service) and its configuration (zentenix.lapsui.configuration) use for the same options
        Null = None, NONE = None, CLOSEST_DC = P1DirectorySearcher,
        UseLDAP = P1LDAP, UseDirectorySearcher = P1DirectorySearcher, UsePrincipalSearcher = P1Principals,
        FailUseLDAP = P2LDAP, FailUseDirectorySearcher = P2DirectorySearcher, FailUsePrincipalSearcher = P2Principals,
        LDAP = P1LDAP, GC = P1DirectorySearcher, TokenGroup = P1Principals, NoLDAP = P2LDAP, NoGC = P2DirectorySearcher, NoTokenGroup = P2Principals,
        DefaultRW = P1LDAP, DefaultRODC = P1DirectorySearcher, DefaultROOnly = P1Principals, OnlyWritable = P2LDAP, OnlyReferralDCs = P2DirectorySearcher, OnlyReadOnly = P2Principals

    }

    /// <summary>
    /// Defines the properties that an <see cref="ActiveDirectoryDomain"/> object reflects enabling <see cref="ActiveDirectoryDomain" /> to implement <see cref="IDomainObject"/>.
    /// </summary>
    public interface IDomainObject
    {
        /// <summary>
        /// A unique identifier associated with this domain object.
        /// </summary>
        string GUID { get; set; }
        /// <summary>
        /// Short name for this domain object (like logon name).
        /// </summary>
        string Name { get; set; }

    }

}
