/*
 * Holds the LDAP attribute names and objectClass values used in directory reads as string
 * constants, so every lookup uses the same spelling.
 */
namespace zentenix.activedirectory
{
    public class DomainProperties
    {
        /// <summary>
        /// LDAP attribute names are matched without regard to case, so the mixed casing here needs
        /// no normalising.
        /// </summary>
        public const string RootDomainNamingContext = "rootDomainNamingContext";
        public const string ObjectGUID = "objectGUID";
        public const string ObjectSID= "objectSid";
        public const string ObjectClass = "objectClass";
        public const string ParentGUID = "parentGUID";

        public const string Name = "name";
        public const string DistinguishedName = "distinguishedName";
        public const string SAMAccountName = "sAMAccountName";
        public const string UserPrincipalName = "userPrincipalName";
        public const string DisplayName = "displayName";
        public const string Description = "description";
        public const string SAMAccountType = "sAMAccountType";
        public const string DNSHostName = "dNSHostName";

        public const string LastLogon = "lastLogon";
        public const string LastLogoff = "lastLogoff";

        public const string Location = "location";
        public const string LogonCount = "logonCount";
        public const string ManagedBy = "managedBy";
        public const string OperatingSystem = "operatingSystem";
        public const string OperatingSystemVersion = "operatingSystemVersion";
        public const string ServicePrincipalName = "servicePrincipalName";
        public const string Mail = "mail";
        public const string WhenChanged = "whenChanged";
        public const string WhenCreated = "whenCreated";
        public const string UserAccountControl = "userAccountControl";
        public const string AccountExpires = "accountExpires";
        public const string PwdLastSet = "pwdLastSet";

        /// <summary>
        /// Computer attributes holding a managed local administrator password and its expiration
        /// time.
        /// </summary>
        public const string MS_Mcs_AdmPwd = "ms-Mcs-AdmPwd";
        public const string MS_Mcs_AdmPwdExpirationTime = "ms-Mcs-AdmPwdExpirationTime";

        /// <summary>
        /// Display-name forms of the newer password attributes. The Schema_ constants below hold
        /// the hyphenated common names of the same schema attributes.
        /// </summary>
        public const string MSLAPS_EncryptedDSRMPassword = "msLAPS-EncryptedDSRMPassword";
        public const string MSLAPS_EncryptedDSRMPasswordHistory = "msLAPS-EncryptedDSRMPasswordHistory";
        public const string MSLAPS_EncryptedPassword = "msLAPS-EncryptedPassword";
        public const string MSLAPS_EncryptedPasswordHistory = "msLAPS-EncryptedPasswordHistory";
        public const string MSLAPS_Password = "msLAPS-Password";
        public const string MSLAPS_PasswordExpirationTime = "msLAPS-PasswordExpirationTime";

        public const string Schema_MSLAPS_EncryptedDSRMPassword = "ms-LAPS-EncryptedDSRMPassword";
        public const string Schema_MSLAPS_EncryptedDSRMPasswordHistory = "ms-LAPS-EncryptedDSRMPasswordHistory";
        public const string Schema_MSLAPS_EncryptedPassword = "ms-LAPS-EncryptedPassword";
        public const string Schema_MSLAPS_EncryptedPasswordHistory = "ms-LAPS-EncryptedPasswordHistory";
        public const string Schema_MSLAPS_Password = "ms-LAPS-Password";
        public const string Schema_MSLAPS_PasswordExpirationTime = "ms-LAPS-PasswordExpirationTime";

        /// <summary>
        /// Attributes of recovery-information objects: the recovery password, its GUID and the GUID
        /// of the volume it belongs to.
        /// </summary>
        public const string MSFVE_RecoveryPassword = "msFVE-RecoveryPassword";
        public const string MSFVE_RecoveryGuid = "msFVE-RecoveryGuid";
        public const string MSFVE_VolumeGuid = "msFVE-VolumeGuid";

        // top-level classes
        public const string ClassOrganizationalUnit = "organizationalUnit";
        /// <summary>
        /// Unlike the constants above, these name objectClass values rather than attributes.
        /// </summary>
        public const string ClassContainer = "container";
        public const string ClassComputer = "computer";
        public const string ClassUser = "user";
    }
}
