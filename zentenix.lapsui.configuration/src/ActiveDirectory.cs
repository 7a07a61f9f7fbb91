/*
 * Holds the service's Active Directory settings as static properties. Each property is backed by a
 * config property object that is filled from SystemSettings under the ActiveDirectory section
 * while it has no value, and is written back through SystemSettings on every set. SetDefaults
 * registers the stored defaults, and ApplyUpdates rewrites chosen values when the stored settings
 * move to a given version. The LDAP service account is kept as two encrypted blobs with their
 * entropy; these are read once from settings and decrypted on demand into cached SecureStrings.
 * The DomainQueryConfig builders combine these settings, the credentials and the enabled-domain
 * list into the options handed to the directory code, and IsActiveDirectoryUpdatePending decides
 * when a directory refresh is due.
 */
using zentenix.activedirectory;
using zentenix.activedirectory.Containers;
using zentenix.lapsui.db.common.Settings;
using zentenix.log;
using zentenix.system;
using zentenix.system.Security;
using LAPSUIDB = zentenix.lapsui.db.LAPSDB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Text;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Every field below is process-wide state shared by all callers. Getters consult
    /// SystemSettings only while the backing field's HasValue is false, so after that a value
    /// changed in the store by other means reaches this class only through the matching setter.
    /// </summary>
    public static class ActiveDirectory
    {
        // flags
        private static EnumConfigProperty<DomainFlags> _userFlags = new EnumConfigProperty<DomainFlags>(DomainFlags.DefaultRODC);
        /// <summary>
        /// Group and computer connection flags are built the same way as the user flags, with
        /// DefaultRODC. All three pass through ValidateDomainFlagValue on every read and every
        /// write, using their own DefaultValue as the replacement value.
        /// </summary>
        private static EnumConfigProperty<DomainFlags> _groupFlags = new EnumConfigProperty<DomainFlags>(DomainFlags.DefaultRODC);
        /// <summary>
        /// ComputerFlags feeds only DomainComputerQueryConfig. ForestQueryConfig ignores all three
        /// stored flag values and always uses DefaultRODC.
        /// </summary>
        private static EnumConfigProperty<DomainFlags> _computerFlags = new EnumConfigProperty<DomainFlags>(DomainFlags.DefaultRODC);
        /// <summary>
        /// Read through EnableADReferralChasing and copied into ChaseAllReferrals by the user,
        /// group and computer query builders, but not by the forest builder.
        /// </summary>
        private static BooleanConfigProperty _enableADReferralChasing = new BooleanConfigProperty(true);

        // username and password
        private static bool _hasUsernamePasswordBeenRead = false;
        /// <summary>
        /// Username pairs with Entropy1 (_additionalData1) and Password with Entropy2
        /// (_additionalData2). The four blobs are loaded together by the first call to
        /// GetLDAPCredentials or LDAPCredentialsSet, guarded by _hasUsernamePasswordBeenRead, and
        /// after that they are replaced only by the SetLDAPCredentials overloads.
        /// </summary>
        private static byte[] _encryptedLAPSUsername = null;
        private static byte[] _encryptedLAPSPassword = null;
        private static byte[] _additionalData1 = null;
        private static byte[] _additionalData2 = null;
        /// <summary>
        /// Decrypted values are kept as SecureStrings so GetLDAPCredentials decrypts the blobs only
        /// when a cache is empty. Both caches are nulled whenever new blobs are stored, which makes
        /// the next read decrypt again.
        /// </summary>
        private static System.Security.SecureString _lapsUsernameCache = null;
        private static System.Security.SecureString _lapsPasswordCache = null;

        /// <summary>
        /// Loads the enabled-domain list on first access and then returns the cached list. The
        /// result is null, not an empty list, when no domain is marked enabled in settings, so
        /// callers must check for null.
        /// </summary>
        public static List<string> EnabledDomains
        {
            get
            {
                if (!_loadedEnabledDomains)
                {
                    GetEnabledDomains();
                    _loadedEnabledDomains = true;
                }
                return _enabledDomains;
            }
        }

        #region DC health check
        /// <summary>
        /// Only three numeric values exist: 0, 1 and 2. The extra names are aliases, so
        /// DCHealthCheck_LogOnly equals EnabledOnStartupOnly and AlwaysOn equals Enabled.
        /// Enum.ToString, which Dump uses when it logs the setting, may print any one of the names
        /// that share a value.
        /// </summary>
        public enum DCHealthCheckStatus
        {
            Disabled = 0,
            EnabledOnStartupOnly = 1,
            Enabled = 2,
            DCHealthCheck_Disabled = Disabled, DCHealthCheck_LogOnly = EnabledOnStartupOnly, DCHealthCheck_Enabled = Enabled, AlwaysOn = Enabled
        }
        #endregion

        #region configurable properties
        /// <summary>
        /// Stored as an int under MultiDomainPreference and passed as DomainOrder to every query
        /// builder, including ForestQueryConfig.
        /// </summary>
        private static EnumConfigProperty<DomainContainer.MultipleDomainPreferenceOrder> _multipleDomainPreference = new EnumConfigProperty<DomainContainer.MultipleDomainPreferenceOrder>(DomainContainer.MultipleDomainPreferenceOrder.Default);
        private static BooleanConfigProperty _enableMultiForestAuthentication = new BooleanConfigProperty(false);
        /// <summary>
        /// Query timeouts in minutes are constructed with 2, 1 and 10, and maximum-result counts
        /// with 0, 0 and int.MaxValue. Group queries reuse the user values, so there is no separate
        /// group limit.
        /// </summary>
        private static Int32ConfigProperty _userADQueryTimeoutMins = new Int32ConfigProperty(2, 1, 10);
        private static Int32ConfigProperty _userADQueryMaximumResults = new Int32ConfigProperty(0, 0, int.MaxValue);
        private static Int32ConfigProperty _computerADQueryTimeoutMins = new Int32ConfigProperty(2, 1, 10);
        private static Int32ConfigProperty _computerADQueryMaximumResults = new Int32ConfigProperty(0, 0, int.MaxValue);
        /// <summary>
        /// Port settings are built with the standard LDAP (389), LDAPS (636), global catalog (3268)
        /// and global catalog over SSL (3269) numbers, with 1 and 65535 as the other two arguments.
        /// </summary>
        private static Int32ConfigProperty _ldapPort = new Int32ConfigProperty(389, 1, 65535);
        private static Int32ConfigProperty _ldapPortSSL = new Int32ConfigProperty(636, 1, 65535);
        private static Int32ConfigProperty _gcPort = new Int32ConfigProperty(3268, 1, 65535);
        private static Int32ConfigProperty _gcPortSSL = new Int32ConfigProperty(3269, 1, 65535);
        private static BooleanConfigProperty _enableLdapSSL = new BooleanConfigProperty(false);
        /// <summary>
        /// With DateTime.MinValue as LastUpdate, the elapsed-time test in
        /// IsActiveDirectoryUpdatePending is true at once, because MinValue plus one day is still
        /// far before DateTime.Now.
        /// </summary>
        private static DateTimeConfigProperty _lastUpdate = new DateTimeConfigProperty(DateTime.MinValue, DateTime.MinValue, DateTime.MaxValue);
        /// <summary>
        /// The refresh interval is in seconds: 24 * 60 * 60 = 86400 (one day), with 60 and 24 * 60
        /// * 60 * 30 = 2592000 (thirty days) as the other arguments. ApplyUpdates compares the
        /// stored value against exactly 86400.
        /// </summary>
        private static Int32ConfigProperty _updateFrequencyInSeconds = new Int32ConfigProperty(24 * 60 * 60, 60, 24 * 60 * 60 * 30);
        private static BooleanConfigProperty _updateOnServiceStart = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _onlyUpdateOvernight = new BooleanConfigProperty(true);
        /// <summary>
        /// The group membership refresh interval is 60 * 60 = 3600 seconds (one hour), with 60 and
        /// 86400 as the other arguments. It is stored under the key GroupMembershipUpdateFrequency,
        /// not under a name matching the property.
        /// </summary>
        private static Int32ConfigProperty _groupUpdateFrequencyInSeconds = new Int32ConfigProperty(60 * 60, 60, 24 * 60 * 60);
        private static BooleanConfigProperty _queuedGroupMembersCheckEnabled = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _triggerGroupRefreshOnNewUserLogin = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _useSlowGroupRecursion = new BooleanConfigProperty(false);
        private static Int32ConfigProperty _groupUpdateMaxParallelism = new Int32ConfigProperty(10, 1, 256);
        private static BooleanConfigProperty _globalAllowExpiryTime = new BooleanConfigProperty(false);
        private static Int32ConfigProperty _maximumExpiryDays = new Int32ConfigProperty(30, 1, 365);
        private static BooleanConfigProperty _measurePerformance = new BooleanConfigProperty(false);
        private static StringConfigProperty _limitComputerSearchOU = new StringConfigProperty(null);
        private static BooleanConfigProperty _allowUsersToReadBitlockerRecoveryKey = new BooleanConfigProperty(false);
        /// <summary>
        /// Constructed with 0, 0 and 365 * 10 = 3650 as its three arguments.
        /// </summary>
        private static Int32ConfigProperty _cacheDevicePasswords = new Int32ConfigProperty(0, 0, 365 * 10);
        private static DateTimeConfigProperty _cacheDevicePasswordsLastScan = new DateTimeConfigProperty(new DateTime(1980, 01, 01), new DateTime(1980, 01, 01), DateTime.MaxValue);
        /// <summary>
        /// Guards the one-time load of _enabledDomains. Each loader sets it right after calling
        /// GetEnabledDomains, and nothing in this class clears it.
        /// </summary>
        private static bool _loadedEnabledDomains = false;
        private static List<string> _enabledDomains = null;
        private static BooleanConfigProperty _tryToGetDomainControllersInSameSite = new BooleanConfigProperty(false);
        /// <summary>
        /// Starts true, so the first IsActiveDirectoryUpdatePending call made while initialising
        /// forces an update; that same call then stores false.
        /// </summary>
        private static BooleanConfigProperty _isFirstRunSinceInstall = new BooleanConfigProperty(true);
        /// <summary>
        /// Starts false. It is raised by ApplyUpdates(3) and consumed by the next
        /// IsActiveDirectoryUpdatePending call, in the same way as the install flag.
        /// </summary>
        private static BooleanConfigProperty _firstRunUpdateBuild = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _useLdapForDomainUnshortening = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _enableDCCaching = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _snapshotContainerDisplayNames = new BooleanConfigProperty(false);
        private static BooleanConfigProperty _restoreContainerDisplayNamesDestructively = new BooleanConfigProperty(true);
        private static BooleanConfigProperty _snapshotContainersOvernight = new BooleanConfigProperty(true);
        private static Int32ConfigProperty _automaticSnapshotMaxAgeDays = new Int32ConfigProperty(7, 0, 365);
        /// <summary>
        /// Stored as an int under EnableDomainControllerHealthMonitor, starting at Disabled (0).
        /// </summary>
        private static EnumConfigProperty<DCHealthCheckStatus> _enableDCHealthCheck = new EnumConfigProperty<DCHealthCheckStatus>(DCHealthCheckStatus.Disabled);
        private static Int32ConfigProperty _defaultNumberOfBitlockerKeysToRetrieve = new Int32ConfigProperty(5, 1, 50);
        private static BooleanConfigProperty _excludeNonWindowsDevicesFromReports = new BooleanConfigProperty(true);
        /// <summary>
        /// Selects which ReferralChasingTo* flag DomainComputerQueryConfig sets: UseHostAndPort
        /// sets ReferralChasingToHost, UsePath sets ReferralChasingToPath, UseUri sets
        /// ReferralChasingToUri, and LogAndExit sets none. No other builder reads it.
        /// </summary>
        public enum ManualReferralHandlingOption
        {
            LogAndExit = 0,
            UseHostAndPort = 1,
            UsePath = 2,
            UseUri = 3
        }
        /// <summary>
        /// Unlike the other enum settings, it is read and written with the generic SystemSettings
        /// enum calls instead of an int cast.
        /// </summary>
        private static EnumConfigProperty<ManualReferralHandlingOption> _manualReferralHandling = new EnumConfigProperty<ManualReferralHandlingOption>(ManualReferralHandlingOption.LogAndExit);
        private static BooleanConfigProperty _useVLVForComputerPagination = new BooleanConfigProperty(true);

        /// <summary>
        /// Every setting below follows this pattern. The getter asks SystemSettings only while the
        /// field has no value, passing DefaultValue as the fallback, and then returns the field.
        /// The setter assigns the field first and persists the field's Value rather than the raw
        /// argument.
        /// </summary>
        public static DateTime LastUpdate
        {
            get
            {
                if (!_lastUpdate.HasValue)
                {
                    _lastUpdate.Value = SystemSettings.GetDateTime("ActiveDirectory", "LastUpdate", _lastUpdate.DefaultValue);
                }
                return _lastUpdate.Value;
            }
            set
            {
                _lastUpdate.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "LastUpdate", _lastUpdate.Value);
            }
        }

        /// <summary>
        /// Stored under UpdateFrequency. IsActiveDirectoryUpdatePending turns it into a TimeSpan of
        /// that many seconds, and ApplyUpdates(2) checks it against 86400.
        /// </summary>
        public static int UpdateFrequencyInSeconds
        {
            get
            {
                if (!_updateFrequencyInSeconds.HasValue)
                {
                    _updateFrequencyInSeconds.Value = SystemSettings.GetInt32("ActiveDirectory", "UpdateFrequency", _updateFrequencyInSeconds.DefaultValue);
                }
                return _updateFrequencyInSeconds.Value;
            }
            set
            {
                _updateFrequencyInSeconds.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UpdateFrequency", _updateFrequencyInSeconds.Value);
            }
        }

        /// <summary>
        /// When true, IsActiveDirectoryUpdatePending reports an update on every call made with
        /// initialising true, whatever LastUpdate holds.
        /// </summary>
        public static bool UpdateOnServiceStart
        {
            get
            {
                if (!_updateOnServiceStart.HasValue)
                {
                    _updateOnServiceStart.Value = SystemSettings.GetBoolean("ActiveDirectory", "UpdateOnServiceStart", _updateOnServiceStart.DefaultValue);
                }
                return _updateOnServiceStart.Value;
            }
            set
            {
                _updateOnServiceStart.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UpdateOnServiceStart", _updateOnServiceStart.Value);
            }
        }

        /// <summary>
        /// IsActiveDirectoryUpdatePending does not consult this setting. ApplyUpdates(2) sets it to
        /// true when the stored interval is exactly the one-day value.
        /// </summary>
        public static bool OnlyUpdateOvernight
        {
            get
            {
                if (!_onlyUpdateOvernight.HasValue)
                {
                    _onlyUpdateOvernight.Value = SystemSettings.GetBoolean("ActiveDirectory", "OnlyUpdateOvernight", _onlyUpdateOvernight.DefaultValue);
                }
                return _onlyUpdateOvernight.Value;
            }
            set
            {
                _onlyUpdateOvernight.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "OnlyUpdateOvernight", _onlyUpdateOvernight.Value);
            }
        }

        /// <summary>
        /// The stored key is GroupMembershipUpdateFrequency. Dump reads the backing field directly
        /// instead of calling this getter.
        /// </summary>
        public static int GroupUpdateFrequencyInSeconds
        {
            get
            {
                if (!_groupUpdateFrequencyInSeconds.HasValue)
                {
                    _groupUpdateFrequencyInSeconds.Value = SystemSettings.GetInt32("ActiveDirectory", "GroupMembershipUpdateFrequency", _groupUpdateFrequencyInSeconds.DefaultValue);
                }
                return _groupUpdateFrequencyInSeconds.Value;
            }
            set
            {
                _groupUpdateFrequencyInSeconds.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "GroupMembershipUpdateFrequency", _groupUpdateFrequencyInSeconds.Value);
            }
        }

        /// <summary>
        /// Copied into UseSlowGroupRecursion of the user and group query configs only.
        /// </summary>
        public static bool UseSlowGroupRecursion
        {
            get
            {
                if (!_useSlowGroupRecursion.HasValue)
                {
                    _useSlowGroupRecursion.Value = SystemSettings.GetBoolean("ActiveDirectory", "UseSlowGroupRecursion", _useSlowGroupRecursion.DefaultValue);
                }
                return _useSlowGroupRecursion.Value;
            }
            set
            {
                _useSlowGroupRecursion.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UseSlowGroupRecursion", _useSlowGroupRecursion.Value);
            }
        }

        /// <summary>
        /// The stored int is cast to DomainFlags, so any integer, including combinations the enum
        /// does not name, can come back from settings. The getter therefore validates on each read,
        /// while the field keeps the raw loaded value. The setter validates before storing, so only
        /// normalised flags are persisted.
        /// </summary>
        public static DomainFlags UserFlags
        {
            get
            {
                if (!_userFlags.HasValue)
                {
                    _userFlags.Value = (DomainFlags)SystemSettings.GetInt32("ActiveDirectory", "UserConnectionSettings", (int)_userFlags.DefaultValue);
                }
                return ValidateDomainFlagValue(_userFlags.Value, _userFlags.DefaultValue);
            }
            set
            {
                _userFlags.Value = ValidateDomainFlagValue(value, _userFlags.DefaultValue);
                SystemSettings.SetValue("ActiveDirectory", "UserConnectionSettings", (int)_userFlags.Value);
            }
        }

        /// <summary>
        /// Same validation as UserFlags, stored under GroupConnectionSettings and used only by
        /// DomainGroupQueryConfig.
        /// </summary>
        public static DomainFlags GroupFlags
        {
            get
            {
                if (!_groupFlags.HasValue)
                {
                    _groupFlags.Value = (DomainFlags)SystemSettings.GetInt32("ActiveDirectory", "GroupConnectionSettings", (int)_groupFlags.DefaultValue);
                }
                return ValidateDomainFlagValue(_groupFlags.Value, _groupFlags.DefaultValue);
            }
            set
            {
                _groupFlags.Value = ValidateDomainFlagValue(value, _groupFlags.DefaultValue);
                SystemSettings.SetValue("ActiveDirectory", "GroupConnectionSettings", (int)_groupFlags.Value);
            }
        }

        /// <summary>
        /// Same validation as UserFlags, stored under ComputerConnectionSettings and used only by
        /// DomainComputerQueryConfig.
        /// </summary>
        public static DomainFlags ComputerFlags
        {
            get
            {
                if (!_computerFlags.HasValue)
                {
                    _computerFlags.Value = (DomainFlags)SystemSettings.GetInt32("ActiveDirectory", "ComputerConnectionSettings", (int)_computerFlags.DefaultValue);
                }
                return ValidateDomainFlagValue(_computerFlags.Value, _computerFlags.DefaultValue);
            }
            set
            {
                _computerFlags.Value = ValidateDomainFlagValue(value, _computerFlags.DefaultValue);
                SystemSettings.SetValue("ActiveDirectory", "ComputerConnectionSettings", (int)_computerFlags.Value);
            }
        }

        public static bool GlobalAllowExpiryTime
        {
            get
            {
                if (!_globalAllowExpiryTime.HasValue)
                {
                    _globalAllowExpiryTime.Value = SystemSettings.GetBoolean("ActiveDirectory", "GlobalAllowExpiryTime", _globalAllowExpiryTime.DefaultValue);
                }
                return _globalAllowExpiryTime.Value;
            }
            set
            {
                _globalAllowExpiryTime.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "GlobalAllowExpiryTime", _globalAllowExpiryTime.Value);
            }
        }

        /// <summary>
        /// Constructed with 30, 1 and 365; it is written to the log by Dump with a days suffix.
        /// </summary>
        public static int MaximumExpiryDays
        {
            get
            {
                if (!_maximumExpiryDays.HasValue)
                {
                    _maximumExpiryDays.Value = SystemSettings.GetInt32("ActiveDirectory", "MaximumExpiryDays", _maximumExpiryDays.DefaultValue);
                }
                return _maximumExpiryDays.Value;
            }
            set
            {
                _maximumExpiryDays.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "MaximumExpiryDays", _maximumExpiryDays.Value);
            }
        }

        /// <summary>
        /// The read fallback is MultipleDomainPreferenceOrder.Default written out directly, which
        /// is the same value the field was built with.
        /// </summary>
        public static DomainContainer.MultipleDomainPreferenceOrder MultipleDomainPreference
        {
            get
            {
                if (!_multipleDomainPreference.HasValue)
                {
                    _multipleDomainPreference.Value = (DomainContainer.MultipleDomainPreferenceOrder)SystemSettings.GetInt32("ActiveDirectory", "MultiDomainPreference", (int)DomainContainer.MultipleDomainPreferenceOrder.Default);
                }
                return _multipleDomainPreference.Value;
            }
            set
            {
                _multipleDomainPreference.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "MultiDomainPreference", (int)_multipleDomainPreference.Value);
            }
        }

        /// <summary>
        /// Stored under MultiForestUserSupport. The user and group builders copy it,
        /// ForestQueryConfig always sets true, and DomainComputerQueryConfig does not set that
        /// option.
        /// </summary>
        public static bool EnableMultiForestAuthentication
        {
            get
            {
                if (!_enableMultiForestAuthentication.HasValue)
                {
                    _enableMultiForestAuthentication.Value = SystemSettings.GetBoolean("ActiveDirectory", "MultiForestUserSupport", _enableMultiForestAuthentication.DefaultValue);
                }
                return _enableMultiForestAuthentication.Value;
            }
            set
            {
                _enableMultiForestAuthentication.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "MultiForestUserSupport", _enableMultiForestAuthentication.Value);
            }
        }

        /// <summary>
        /// Copied into TimeoutMinutes of both the user and group query configs.
        /// </summary>
        public static int UserADQueryTimeoutMins
        {
            get
            {
                if (!_userADQueryTimeoutMins.HasValue)
                {
                    _userADQueryTimeoutMins.Value = SystemSettings.GetInt32("ActiveDirectory", "UserQueryTimeout", _userADQueryTimeoutMins.DefaultValue);
                }
                return _userADQueryTimeoutMins.Value;
            }
            set
            {
                _userADQueryTimeoutMins.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UserQueryTimeout", _userADQueryTimeoutMins.Value);
            }
        }

        /// <summary>
        /// Copied into MaxResults of both the user and group query configs.
        /// </summary>
        public static int UserADQueryMaximumResults
        {
            get
            {
                if (!_userADQueryMaximumResults.HasValue)
                {
                    _userADQueryMaximumResults.Value = SystemSettings.GetInt32("ActiveDirectory", "UserQueryMaxResults", _userADQueryMaximumResults.DefaultValue);
                }
                return _userADQueryMaximumResults.Value;
            }
            set
            {
                _userADQueryMaximumResults.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UserQueryMaxResults", _userADQueryMaximumResults.Value);
            }
        }

        /// <summary>
        /// Copied into TimeoutMinutes of the computer query config only.
        /// </summary>
        public static int ComputerADQueryTimeoutMins
        {
            get
            {
                if (!_computerADQueryTimeoutMins.HasValue)
                {
                    _computerADQueryTimeoutMins.Value = SystemSettings.GetInt32("ActiveDirectory", "ComputerQueryTimeout", _computerADQueryTimeoutMins.DefaultValue);
                }
                return _computerADQueryTimeoutMins.Value;
            }
            set
            {
                _computerADQueryTimeoutMins.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "ComputerQueryTimeout", _computerADQueryTimeoutMins.Value);
            }
        }

        /// <summary>
        /// Copied into MaxResults of the computer query config only.
        /// </summary>
        public static int ComputerADQueryMaximumResults
        {
            get
            {
                if (!_computerADQueryMaximumResults.HasValue)
                {
                    _computerADQueryMaximumResults.Value = SystemSettings.GetInt32("ActiveDirectory", "ComputerQueryMaxResults", _computerADQueryMaximumResults.DefaultValue);
                }
                return _computerADQueryMaximumResults.Value;
            }
            set
            {
                _computerADQueryMaximumResults.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "ComputerQueryMaxResults", _computerADQueryMaximumResults.Value);
            }
        }

        /// <summary>
        /// All four port settings and EnableLDAPSSL are copied unchanged into every query config.
        /// This class does not choose between the plain and SSL ports; it passes both along with
        /// the LDAPSSLEnabled switch.
        /// </summary>
        public static int LDAPPort
        {
            get
            {
                if (!_ldapPort.HasValue)
                {
                    _ldapPort.Value = SystemSettings.GetInt32("ActiveDirectory", "LDAPPort", _ldapPort.DefaultValue);
                }
                return _ldapPort.Value;
            }
            set
            {
                _ldapPort.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "LDAPPort", _ldapPort.Value);
            }
        }

        public static int LDAPPortSSL
        {
            get
            {
                if (!_ldapPortSSL.HasValue)
                {
                    _ldapPortSSL.Value = SystemSettings.GetInt32("ActiveDirectory", "LDAPPortSSL", _ldapPortSSL.DefaultValue);
                }
                return _ldapPortSSL.Value;
            }
            set
            {
                _ldapPortSSL.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "LDAPPortSSL", _ldapPortSSL.Value);
            }
        }

        public static int GlobalCatalogPort
        {
            get
            {
                if (!_gcPort.HasValue)
                {
                    _gcPort.Value = SystemSettings.GetInt32("ActiveDirectory", "GlobalCatalogPort", _gcPort.DefaultValue);
                }
                return _gcPort.Value;
            }
            set
            {
                _gcPort.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "GlobalCatalogPort", _gcPort.Value);
            }
        }

        public static int GlobalCatalogPortSSL
        {
            get
            {
                if (!_gcPortSSL.HasValue)
                {
                    _gcPortSSL.Value = SystemSettings.GetInt32("ActiveDirectory", "GlobalCatalogPortSSL", _gcPortSSL.DefaultValue);
                }
                return _gcPortSSL.Value;
            }
            set
            {
                _gcPortSSL.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "GlobalCatalogPortSSL", _gcPortSSL.Value);
            }
        }

        public static bool EnableLDAPSSL
        {
            get
            {
                if (!_enableLdapSSL.HasValue)
                {
                    _enableLdapSSL.Value = SystemSettings.GetBoolean("ActiveDirectory", "EnableLDAPSSL", _enableLdapSSL.DefaultValue);
                }
                return _enableLdapSSL.Value;
            }
            set
            {
                _enableLdapSSL.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "EnableLDAPSSL", _enableLdapSSL.Value);
            }
        }

        public static bool MeasurePerformance
        {
            get
            {
                if (!_measurePerformance.HasValue)
                {
                    _measurePerformance.Value = SystemSettings.GetBoolean("ActiveDirectory", "MeasurePerformance", _measurePerformance.DefaultValue);
                }
                return _measurePerformance.Value;
            }
            set
            {
                _measurePerformance.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "MeasurePerformance", _measurePerformance.Value);
            }
        }

        /// <summary>
        /// Blank or whitespace input is stored as null, so both "   " and "" persist null. The read
        /// fallback and the registered default are also null. No query builder in this class reads
        /// the value.
        /// </summary>
        public static string LimitComputerSearchOU
        {
            get
            {
                if (!_limitComputerSearchOU.HasValue)
                {
                    _limitComputerSearchOU.Value = SystemSettings.GetString("ActiveDirectory", "LimitComputerSearchOU", _limitComputerSearchOU.DefaultValue);
                }
                return _limitComputerSearchOU.Value;
            }
            set
            {
                _limitComputerSearchOU.Value = value;
                if (string.IsNullOrWhiteSpace(_limitComputerSearchOU.Value))
                {
                    _limitComputerSearchOU.Value = null;
                }
                SystemSettings.SetValue("ActiveDirectory", "LimitComputerSearchOU", _limitComputerSearchOU.Value);
            }
        }

        public static bool AllowUsersToReadBitlockerRecoveryKey
        {
            get
            {
                if (!_allowUsersToReadBitlockerRecoveryKey.HasValue)
                {
                    _allowUsersToReadBitlockerRecoveryKey.Value = SystemSettings.GetBoolean("ActiveDirectory", "AllowUsersToReadBitlockerRecoveryKey", _allowUsersToReadBitlockerRecoveryKey.DefaultValue);
                }
                return _allowUsersToReadBitlockerRecoveryKey.Value;
            }
            set
            {
                _allowUsersToReadBitlockerRecoveryKey.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "AllowUsersToReadBitlockerRecoveryKey", _allowUsersToReadBitlockerRecoveryKey.Value);
            }
        }

        /// <summary>
        /// Copied only into the group query config.
        /// </summary>
        public static bool QueuedGroupMembersCheckEnabled
        {
            get
            {
                if (!_queuedGroupMembersCheckEnabled.HasValue)
                {
                    _queuedGroupMembersCheckEnabled.Value = SystemSettings.GetBoolean("ActiveDirectory", "QueuedGroupMembersCheckEnabled", _queuedGroupMembersCheckEnabled.DefaultValue);
                }
                return _queuedGroupMembersCheckEnabled.Value;
            }
            set
            {
                _queuedGroupMembersCheckEnabled.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "QueuedGroupMembersCheckEnabled", _queuedGroupMembersCheckEnabled.Value);
            }
        }
        
        /// <summary>
        /// Has no SetDefault call. The getter passes DefaultValue, built as true, as its read
        /// fallback.
        /// </summary>
        public static bool TriggerGroupRefreshOnNewUserLogin
        {
            get
            {
                if (!_triggerGroupRefreshOnNewUserLogin.HasValue)
                {
                    _triggerGroupRefreshOnNewUserLogin.Value = SystemSettings.GetBoolean("ActiveDirectory", "TriggerGroupRefreshOnNewUserLogin", _triggerGroupRefreshOnNewUserLogin.DefaultValue);
                }
                return _triggerGroupRefreshOnNewUserLogin.Value;
            }
            set
            {
                _triggerGroupRefreshOnNewUserLogin.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "TriggerGroupRefreshOnNewUserLogin", _triggerGroupRefreshOnNewUserLogin.Value);
            }
        }

        public static int GroupUpdateMaxParallelism
        {
            get
            {
                if (!_groupUpdateMaxParallelism.HasValue)
                {
                    _groupUpdateMaxParallelism.Value = SystemSettings.GetInt32("ActiveDirectory", "GroupUpdateMaxParallelism", _groupUpdateMaxParallelism.DefaultValue);
                }
                return _groupUpdateMaxParallelism.Value;
            }
            set
            {
                _groupUpdateMaxParallelism.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "GroupUpdateMaxParallelism", _groupUpdateMaxParallelism.Value);
            }
        }

        public static int CacheDevicePasswords
        {
            get
            {
                if (!_cacheDevicePasswords.HasValue)
                {
                    _cacheDevicePasswords.Value = SystemSettings.GetInt32("ActiveDirectory", "CacheDevicePasswords", _cacheDevicePasswords.DefaultValue);
                }
                return _cacheDevicePasswords.Value;

            }
            set
            {
                _cacheDevicePasswords.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "CacheDevicePasswords", _cacheDevicePasswords.Value);
            }
        }

        /// <summary>
        /// The getter falls back to the field's constructed default, a fixed early date, when
        /// loading.
        /// </summary>
        public static DateTime CacheDevicePasswordsLastScan
        {
            get
            {
                if (!_cacheDevicePasswordsLastScan.HasValue)
                {
                    _cacheDevicePasswordsLastScan.Value = SystemSettings.GetDateTime("ActiveDirectory", "CacheDevicePasswordsLastScan", _cacheDevicePasswordsLastScan.DefaultValue);
                }
                return _cacheDevicePasswordsLastScan.Value;
            }
            set
            {
                _cacheDevicePasswordsLastScan.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "CacheDevicePasswordsLastScan", _cacheDevicePasswordsLastScan.Value);
            }
        }

        /// <summary>
        /// IsActiveDirectoryUpdatePending writes this back to false on its first call, and that
        /// write is persisted.
        /// </summary>
        public static bool IsFirstRunSinceInstall
        {
            get
            {
                if (!_isFirstRunSinceInstall.HasValue)
                {
                    _isFirstRunSinceInstall.Value = SystemSettings.GetBoolean("ActiveDirectory", "IsFirstRunSinceInstall", _isFirstRunSinceInstall.DefaultValue);
                }
                return _isFirstRunSinceInstall.Value;
            }
            set
            {
                _isFirstRunSinceInstall.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "IsFirstRunSinceInstall", _isFirstRunSinceInstall.Value);
            }
        }

        /// <summary>
        /// Not among the keys SetDefaults registers. ApplyUpdates(3) sets it and
        /// IsActiveDirectoryUpdatePending clears it.
        /// </summary>
        public static bool FirstRunUpdateBuild
        {
            get
            {
                if (!_firstRunUpdateBuild.HasValue)
                {
                    _firstRunUpdateBuild.Value = SystemSettings.GetBoolean("ActiveDirectory", "FirstRunUpdateBuild", _firstRunUpdateBuild.DefaultValue);
                }
                return _firstRunUpdateBuild.Value;
            }
            set
            {
                _firstRunUpdateBuild.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "FirstRunUpdateBuild", _firstRunUpdateBuild.Value);
            }
        }

        public static bool EnableADReferralChasing
        {
            get
            {
                if (!_enableADReferralChasing.HasValue)
                {
                    _enableADReferralChasing.Value = SystemSettings.GetBoolean("ActiveDirectory", "EnableADReferralChasing", _enableADReferralChasing.DefaultValue);
                }
                return _enableADReferralChasing.Value;
            }
            set
            {
                _enableADReferralChasing.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "EnableADReferralChasing", _enableADReferralChasing.Value);
            }
        }

        /// <summary>
        /// Copied into TryToFindDCInSameSite of the user, group and computer query configs.
        /// </summary>
        public static bool TryToGetDomainControllersInSameSite
        {
            get
            {
                if (!_tryToGetDomainControllersInSameSite.HasValue)
                {
                    _tryToGetDomainControllersInSameSite.Value = SystemSettings.GetBoolean("ActiveDirectory", "TryToGetDomainControllersInSameSite", _tryToGetDomainControllersInSameSite.DefaultValue);
                }
                return _tryToGetDomainControllersInSameSite.Value;
            }
            set
            {
                _tryToGetDomainControllersInSameSite.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "TryToGetDomainControllersInSameSite", _tryToGetDomainControllersInSameSite.Value);
            }
        }

        /// <summary>
        /// Returns the constructed default of 86400 without touching settings or the current value;
        /// there is no setter.
        /// </summary>
        public static int UpdateFrequencyDefault
        {
            get
            {
                return _updateFrequencyInSeconds.DefaultValue;
            }
        }

        /// <summary>
        /// Copied into UseLDAPForNetBIOSUnshortening by all four query builders.
        /// </summary>
        public static bool UseLdapForDomainUnshortening
        {
            get
            {
                if (!_useLdapForDomainUnshortening.HasValue)
                {
                    _useLdapForDomainUnshortening.Value = SystemSettings.GetBoolean("ActiveDirectory", "UseLdapForDomainUnshortening", _useLdapForDomainUnshortening.DefaultValue);
                }
                return _useLdapForDomainUnshortening.Value;
            }
            set
            {
                _useLdapForDomainUnshortening.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UseLdapForDomainUnshortening", _useLdapForDomainUnshortening.Value);
            }
        }

        /// <summary>
        /// Stored under EnableDomainControllerCaching. Only the setter switches
        /// DomainControllerCache on or off, right after persisting. Reading the property, including
        /// its first lazy load, leaves the cache untouched.
        /// </summary>
        public static bool EnableDCCaching
        {
            get
            {
                if (!_enableDCCaching.HasValue)
                {
                    _enableDCCaching.Value = SystemSettings.GetBoolean("ActiveDirectory", "EnableDomainControllerCaching", _enableDCCaching.DefaultValue);
                }
                return _enableDCCaching.Value;
            }
            set
            {
                _enableDCCaching.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "EnableDomainControllerCaching", _enableDCCaching.Value);
                if (_enableDCCaching.Value)
                {
                    DomainControllerCache.EnableDomainControllerCache();
                }
                else
                {
                    DomainControllerCache.DisableDomainControllerCache();
                }
            }
        }

        public static bool SnapshotContainerDisplayNames
        {
            get
            {
                if (!_snapshotContainerDisplayNames.HasValue)
                {
                    _snapshotContainerDisplayNames.Value = SystemSettings.GetBoolean("ActiveDirectory", "SnapshotContainerDisplayNames", _snapshotContainerDisplayNames.DefaultValue);
                }
                return _snapshotContainerDisplayNames.Value;
            }
            set
            {
                _snapshotContainerDisplayNames.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "SnapshotContainerDisplayNames", _snapshotContainerDisplayNames.Value);
            }
        }

        public static bool RestoreContainerDisplayNamesDestructively
        {
            get
            {
                if (!_restoreContainerDisplayNamesDestructively.HasValue)
                {
                    _restoreContainerDisplayNamesDestructively.Value = SystemSettings.GetBoolean("ActiveDirectory", "RestoreContainerDisplayNamesDestructively", _restoreContainerDisplayNamesDestructively.DefaultValue);
                }
                return _restoreContainerDisplayNamesDestructively.Value;
            }
            set
            {
                _restoreContainerDisplayNamesDestructively.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "RestoreContainerDisplayNamesDestructively", _restoreContainerDisplayNamesDestructively.Value);
            }
        }

        public static bool SnapshotContainersOvernight
        {
            get
            {
                if (!_snapshotContainersOvernight.HasValue)
                {
                    _snapshotContainersOvernight.Value = SystemSettings.GetBoolean("ActiveDirectory", "SnapshotContainersOvernight", _snapshotContainersOvernight.DefaultValue);
                }
                return _snapshotContainersOvernight.Value;
            }
            set
            {
                _snapshotContainersOvernight.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "SnapshotContainersOvernight", _snapshotContainersOvernight.Value);
            }
        }

        /// <summary>
        /// Constructed with 7, 0 and 365 as its arguments.
        /// </summary>
        public static int AutomaticSnapshotMaxAgeDays
        {
            get
            {
                if (!_automaticSnapshotMaxAgeDays.HasValue)
                {
                    _automaticSnapshotMaxAgeDays.Value = SystemSettings.GetInt32("ActiveDirectory", "AutomaticSnapshotMaxAgeDays", _automaticSnapshotMaxAgeDays.DefaultValue);
                }
                return _automaticSnapshotMaxAgeDays.Value;
            }
            set
            {
                _automaticSnapshotMaxAgeDays.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "AutomaticSnapshotMaxAgeDays", _automaticSnapshotMaxAgeDays.Value);
            }
        }

        /// <summary>
        /// Stored as an int. A C# enum cast does not check range, so a stored 5 would come back as
        /// an unnamed DCHealthCheckStatus without an error.
        /// </summary>
        public static DCHealthCheckStatus EnableDCHealthCheck
        {
            get
            {
                if (!_enableDCHealthCheck.HasValue)
                {
                    _enableDCHealthCheck.Value = (DCHealthCheckStatus)SystemSettings.GetInt32("ActiveDirectory", "EnableDomainControllerHealthMonitor", (int)_enableDCHealthCheck.DefaultValue);
                }
                return _enableDCHealthCheck.Value;
            }
            set
            {
                _enableDCHealthCheck.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "EnableDomainControllerHealthMonitor", (int)_enableDCHealthCheck.Value);
            }
        }

        /// <summary>
        /// Copied into UseVLVForDeviceLookup, and only by DomainComputerQueryConfig.
        /// </summary>
        public static bool UseVLVForComputerPagination
        {
            get
            {
                if (!_useVLVForComputerPagination.HasValue)
                {
                    _useVLVForComputerPagination.Value = SystemSettings.GetBoolean("ActiveDirectory", "UseVLVForComputerPagination", _useVLVForComputerPagination.DefaultValue);
                }
                return _useVLVForComputerPagination.Value;
            }
            set
            {
                _useVLVForComputerPagination.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "UseVLVForComputerPagination", _useVLVForComputerPagination.Value);
            }
        }

        /// <summary>
        /// Constructed with 5, 1 and 50 as its arguments.
        /// </summary>
        public static int DefaultNumberOfBitlockerKeysToRetrieve
        {
            get 
            { 
                if (!_defaultNumberOfBitlockerKeysToRetrieve.HasValue)
                {
                    _defaultNumberOfBitlockerKeysToRetrieve.Value = SystemSettings.GetInt32("ActiveDirectory", "DefaultNumberOfBitlockerKeysToRetrieve", _defaultNumberOfBitlockerKeysToRetrieve.DefaultValue);
                }
                return _defaultNumberOfBitlockerKeysToRetrieve.Value;
            }
            set 
            { 
                _defaultNumberOfBitlockerKeysToRetrieve.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "DefaultNumberOfBitlockerKeysToRetrieve", _defaultNumberOfBitlockerKeysToRetrieve.Value);
            }
        }

        public static bool ExcludeNonWindowsDevicesFromReports
        {
            get
            {
                if (!_excludeNonWindowsDevicesFromReports.HasValue)
                {
                    _excludeNonWindowsDevicesFromReports.Value = SystemSettings.GetBoolean("ActiveDirectory", "ExcludeNonWindowsDevicesFromReports", _excludeNonWindowsDevicesFromReports.DefaultValue);
                }
                return _excludeNonWindowsDevicesFromReports.Value;
            }
            set
            {
                _excludeNonWindowsDevicesFromReports.Value = value;
                SystemSettings.SetValue("ActiveDirectory", "ExcludeNonWindowsDevicesFromReports", _excludeNonWindowsDevicesFromReports.Value);
            }
        }

        public static ManualReferralHandlingOption ManualReferralHandling
        {
            get
            {
                if (!_manualReferralHandling.HasValue)
                {
                    _manualReferralHandling.Value = SystemSettings.GetEnum<ManualReferralHandlingOption>("ActiveDirectory", "ManualReferralHandling", _manualReferralHandling.DefaultValue);
                }
                return _manualReferralHandling.Value;
            }
            set
            {
                _manualReferralHandling.Value = value;
                SystemSettings.SetValue<ManualReferralHandlingOption>("ActiveDirectory", "ManualReferralHandling", _manualReferralHandling.Value);
            }
        }
        #endregion

        /// <summary>
        /// Registers a default for each stored key through SystemSettings.SetDefault. The section
        /// and key strings must match the accessors exactly, because several keys differ from their
        /// property names (MultiForestUserSupport, GroupMembershipUpdateFrequency,
        /// EnableDomainControllerHealthMonitor, EnableDomainControllerCaching). Enum settings are
        /// registered as ints, except ManualReferralHandling, which uses the generic overload to
        /// match its accessor.
        /// </summary>
        public static void SetDefaults()
        {
            // active directory update configuration
            SystemSettings.SetDefault("ActiveDirectory", "UpdateFrequency", _updateFrequencyInSeconds.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "UpdateOnServiceStart", _updateOnServiceStart.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "LastUpdate", _lastUpdate.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "GroupMembershipUpdateFrequency", _groupUpdateFrequencyInSeconds.DefaultValue);
            
            // active directory domain connection settings
            SystemSettings.SetDefault("ActiveDirectory", "UserConnectionSettings", (int)_userFlags.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "GroupConnectionSettings", (int)_groupFlags.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "ComputerConnectionSettings", (int)_computerFlags.DefaultValue);

            // active active directory other settings
            SystemSettings.SetDefault("ActiveDirectory", "GlobalAllowExpiryTime", _globalAllowExpiryTime.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "MaximumExpiryDays", _maximumExpiryDays.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "MultiDomainPreference", (int)_multipleDomainPreference.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "MultiForestUserSupport", _enableMultiForestAuthentication.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "UserQueryTimeout", _userADQueryTimeoutMins.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "UserQueryMaxResults", _userADQueryMaximumResults.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "ComputerQueryTimeout", _computerADQueryTimeoutMins.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "ComputerQueryMaxResults", _computerADQueryMaximumResults.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "LDAPPort", _ldapPort.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "LDAPPortSSL", _ldapPortSSL.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "GlobalCatalogPort", _gcPort.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "GlobalCatalogPortSSL", _gcPortSSL.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "EnableLDAPSSL", _enableLdapSSL.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "MeasurePerformance", _measurePerformance.DefaultValue);
            // The default registered here is null, the same value the setter stores for blank
            // input.
            SystemSettings.SetDefault("ActiveDirectory", "LimitComputerSearchOU", _limitComputerSearchOU.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "AllowUsersToReadBitlockerRecoveryKey", _allowUsersToReadBitlockerRecoveryKey.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "QueuedGroupMembersCheckEnabled", _queuedGroupMembersCheckEnabled.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "OnlyUpdateOvernight", _onlyUpdateOvernight.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "CacheDevicePasswords", _cacheDevicePasswords.DefaultValue);
            SystemSettings.SetDefault("ActiveDirectory", "CacheDevicePasswordsLastScan", _cacheDevicePasswordsLastScan.DefaultValue);

            // first run since service install
            SystemSettings.SetDefault("ActiveDirectory", "IsFirstRunSinceInstall", _isFirstRunSinceInstall.DefaultValue);

            // enable AD referral chasing on group lookups by default
            SystemSettings.SetDefault("ActiveDirectory", "EnableADReferralChasing", _enableADReferralChasing.DefaultValue);

            // try to use a domain controller in the same site
            SystemSettings.SetDefault("ActiveDirectory", "TryToGetDomainControllersInSameSite", _tryToGetDomainControllersInSameSite.DefaultValue);

            // use LDAP for domain unshortening (as opposed to WIN32 or DsGetDCName)
            SystemSettings.SetDefault("ActiveDirectory", "UseLdapForDomainUnshortening", _useLdapForDomainUnshortening.DefaultValue);

            // snapshot container display names
            SystemSettings.SetDefault("ActiveDirectory", "SnapshotContainerDisplayNames", _snapshotContainerDisplayNames.DefaultValue);

            // restore container display names on startup
            SystemSettings.SetDefault("ActiveDirectory", "RestoreContainerDisplayNamesDestructively", _restoreContainerDisplayNamesDestructively.DefaultValue);

            // only apply automatic container snapshots overnight
            SystemSettings.SetDefault("ActiveDirectory", "SnapshotContainersOvernight", _snapshotContainersOvernight.DefaultValue);

            // automatic snapshot max age
            SystemSettings.SetDefault("ActiveDirectory", "AutomaticSnapshotMaxAgeDays", _automaticSnapshotMaxAgeDays.DefaultValue);

            // enable DC health status checker (off by default)
            SystemSettings.SetDefault("ActiveDirectory", "EnableDomainControllerHealthMonitor", (int)_enableDCHealthCheck.DefaultValue);
           
            // enable DC caching (ON by default)
            SystemSettings.SetDefault("ActiveDirectory", "EnableDomainControllerCaching", _enableDCCaching.DefaultValue);

            // whether to use fast nested group recursion or standard recursion independently
            SystemSettings.SetDefault("ActiveDirectory", "UseSlowGroupRecursion", _useSlowGroupRecursion.DefaultValue);

            // parallel execution of group user lookups
            SystemSettings.SetDefault("ActiveDirectory", "GroupUpdateMaxParallelism", _groupUpdateMaxParallelism.DefaultValue);

            // use VLV for AD computer paginations UI searches
            SystemSettings.SetDefault("ActiveDirectory", "UseVLVForComputerPagination", _useVLVForComputerPagination.DefaultValue);

            // default number of bitlocker keys to retrieve
            SystemSettings.SetDefault("ActiveDirectory", "DefaultNumberOfBitlockerKeysToRetrieve", _defaultNumberOfBitlockerKeysToRetrieve.DefaultValue);

            // exclude the non-windows computers from reports
            SystemSettings.SetDefault("ActiveDirectory", "ExcludeNonWindowsDevicesFromReports", _excludeNonWindowsDevicesFromReports.DefaultValue);
        
            // manual referral handling
            SystemSettings.SetDefault<ManualReferralHandlingOption>("ActiveDirectory", "ManualReferralHandling", _manualReferralHandling.DefaultValue);
        }

        /// <summary>
        /// Runs the migration step for one target version. Only versions 2 and 3 do anything; any
        /// other number returns without change. Changes go through the property setters, so each is
        /// both cached and persisted.
        /// </summary>
        public static void ApplyUpdates(int newVersion)
        {
            if (newVersion == 2)
            {
                // Resets all three flag sets to DefaultRODC, discarding any stored choice; each
                // setter validates and persists the value.
                UserFlags = DomainFlags.DefaultRODC;
                GroupFlags = DomainFlags.DefaultRODC;
                ComputerFlags = DomainFlags.DefaultRODC;
                // For example, a stored interval of 86400 seconds sets OnlyUpdateOvernight to
                // true, while 43200 leaves it as stored.
                if (UpdateFrequencyInSeconds == (24 * 60 * 60))
                {
                    OnlyUpdateOvernight = true;
                }
            }

            if (newVersion == 3)
            {
                // Makes the next IsActiveDirectoryUpdatePending call with initialising true report
                // an update.
                FirstRunUpdateBuild = true;
            }
        }

        /// <summary>
        /// Writes a subset of the settings to the log under the given category. Each getter it
        /// calls may first load its value from SystemSettings. The credentials, the domain list and
        /// many later settings, such as the snapshot and caching options, are not written.
        /// </summary>
        public static void Dump(LogCat logCat)
        {
            Log.Write("        UpdateFrequency = {0}s", logCat, UpdateFrequencyInSeconds);
            Log.Write("        UpdateOnServiceStart = {0}", logCat, UpdateOnServiceStart);
            Log.Write("        LastUpdate = {0}", logCat, LastUpdate);
            // Reads the field directly, so this line never triggers a load, and -1 is logged when
            // the setting has not been loaded yet.
            Log.Write("        GroupMembershipUpdateFrequency = {0}s", logCat, _groupUpdateFrequencyInSeconds.HasValue ? _groupUpdateFrequencyInSeconds.Value : -1);
            // The flags are logged as integers after validation.
            Log.Write("        UserConnectionSettings = {0}", logCat, ((int)UserFlags));
            Log.Write("        GroupConnectionSettings = {0}", logCat, ((int)GroupFlags));
            Log.Write("        ComputerConnectionSettings = {0}", logCat, ((int)ComputerFlags));
            Log.Write("        GlobalAllowExpiryTime = {0}", logCat, GlobalAllowExpiryTime);
            Log.Write("        MaximumExpiryDays = {0} days", logCat, MaximumExpiryDays);
            Log.Write("        MultiDomainPreference = {0}", logCat, MultipleDomainPreference);
            Log.Write("        MultiForestUserSupport = {0}", logCat, EnableMultiForestAuthentication);
            Log.Write("        UserQueryTimeout = {0}m", logCat, UserADQueryTimeoutMins);
            Log.Write("        UserQueryMaxResults = {0}", logCat, UserADQueryMaximumResults);
            Log.Write("        ComputerQueryTimeout = {0}", logCat, ComputerADQueryTimeoutMins);
            Log.Write("        ComputerQueryMaxResults = {0}", logCat, ComputerADQueryMaximumResults);
            Log.Write("        LDAPPort = {0}", logCat, LDAPPort);
            Log.Write("        LDAPPortSSL = {0}", logCat, LDAPPortSSL);
            Log.Write("        GCPort = {0}", logCat, GlobalCatalogPort);
            Log.Write("        GCPortSSL = {0}", logCat, GlobalCatalogPortSSL);
            Log.Write("        LDAPSSLEnabled = {0}", logCat, EnableLDAPSSL);
            Log.Write("        MeasurePerformance = {0}", logCat, MeasurePerformance);            
            Log.Write("        AllowUsersToReadBitlockerRecoveryKey = {0}", logCat, AllowUsersToReadBitlockerRecoveryKey);
            Log.Write("        EnableDCHealthCheck = {0}", logCat, EnableDCHealthCheck);
        }

        /// <summary>
        /// Returns the service account as plain strings through the out parameters, or two nulls
        /// when no blobs are stored or decryption fails. The blobs are read from settings only on
        /// the first call to this method or LDAPCredentialsSet; later calls use the fields, which
        /// the SetLDAPCredentials overloads keep current.
        /// </summary>
        public static void GetLDAPCredentials(out string username, out string password)
        {
            // Set first so that every early return leaves both outputs null.
            username = null;
            password = null;

            if (!_hasUsernamePasswordBeenRead)
            {
                // Each value falls back to null when read, and the check below treats a null blob
                // as no credentials.
                _encryptedLAPSUsername = SystemSettings.GetBinary("ActiveDirectory", "Username", null);
                _encryptedLAPSPassword = SystemSettings.GetBinary("ActiveDirectory", "Password", null);
                _additionalData1 = SystemSettings.GetBinary("ActiveDirectory", "Entropy1", null);
                _additionalData2 = SystemSettings.GetBinary("ActiveDirectory", "Entropy2", null);
                _hasUsernamePasswordBeenRead = true;
            }

            // Only the two encrypted blobs are tested here. The entropy fields are passed to
            // UnSecureString as they are, so this test can pass while LDAPCredentialsSet, which
            // also requires both entropy blobs, returns false.
            if (_encryptedLAPSUsername != null && _encryptedLAPSPassword != null)
            {
                // Decrypts when either cache is empty. If the username decrypts and the password
                // throws, the username cache stays set and the password cache stays null, so the
                // next call decrypts both again.
                if (_lapsUsernameCache == null || _lapsPasswordCache == null)
                {
                    try
                    {
                        // Username goes with Entropy1 and password with Entropy2, matching how
                        // SetLDAPCredentials stored them.
                        _lapsUsernameCache = Encryption.UnSecureString(_encryptedLAPSUsername, _additionalData1);
                        _lapsPasswordCache = Encryption.UnSecureString(_encryptedLAPSPassword, _additionalData2);
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // On a CryptographicException the stored blobs are kept and the outputs
                        // remain null; each later call tries the decryption again.
                        Log.Write("Failed to decrypt Active Directory username or password. The credentials will not be used. Re-add the credentials to your Configuration page to reset them.", LogCat.Error);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged with its details and likewise leaves both
                        // outputs null.
                        Log.WriteException("Exception decrypting Active Directory username or password.", ex);
                        return;
                    }
                }
                // Each call turns the cached SecureStrings into new plain strings and leaves the
                // caches set for the next call.
                username = Encryption.ReadSecureString(_lapsUsernameCache);
                password = Encryption.ReadSecureString(_lapsPasswordCache);
            }
        }

        /// <summary>
        /// Encrypts and stores a new username and password, or clears everything when either one is
        /// null, empty or whitespace. A valid username with a blank password therefore clears both.
        /// </summary>
        public static void SetLDAPCredentials(string username, string password)
        {
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            {
                // All six fields become null, so both GetLDAPCredentials and LDAPCredentialsSet
                // then report no credentials.
                _lapsUsernameCache = null;
                _lapsPasswordCache = null;
                _encryptedLAPSUsername = null;
                _encryptedLAPSPassword = null;
                _additionalData1 = null;
                _additionalData2 = null;
            }
            else
            {
                // Encryption.SecureString fills the blob, its entropy and the cached SecureString
                // by ref, so the cache is ready and GetLDAPCredentials need not decrypt.
                Encryption.SecureString(username, ref _encryptedLAPSUsername, ref _additionalData1, ref _lapsUsernameCache);
                Encryption.SecureString(password, ref _encryptedLAPSPassword, ref _additionalData2, ref _lapsPasswordCache);
            }
            // Both branches persist all four values, writing null for each key when clearing.
            // _hasUsernamePasswordBeenRead is left unchanged, so if no read has happened yet, the
            // next read reloads these four keys from SystemSettings.
            SystemSettings.SetValue("ActiveDirectory", "Username", _encryptedLAPSUsername);
            SystemSettings.SetValue("ActiveDirectory", "Password", _encryptedLAPSPassword);
            SystemSettings.SetValue("ActiveDirectory", "Entropy1", _additionalData1);
            SystemSettings.SetValue("ActiveDirectory", "Entropy2", _additionalData2);
        }

        /// <summary>
        /// Stores blobs that are already encrypted, along with their extra data, exactly as given.
        /// The cached SecureStrings are cleared, so the next read decrypts the new blobs.
        /// </summary>
        public static void SetLDAPCredentials(byte[] encryptedUsername, byte[] entropy1, byte[] encryptedPassword, byte[] entropy2)
        {
            // The parameter order is username, entropy1, password, entropy2, and the pairs are
            // kept under Username/Entropy1 and Password/Entropy2. Nothing is checked: a null blob
            // makes LDAPCredentialsSet return false, and a null username or password blob makes
            // GetLDAPCredentials return nulls.
            _encryptedLAPSUsername = encryptedUsername;
            _encryptedLAPSPassword = encryptedPassword;
            _additionalData1 = entropy1;
            _additionalData2 = entropy2;
            _lapsUsernameCache = null;
            _lapsPasswordCache = null;
            SystemSettings.SetValue("ActiveDirectory", "Username", _encryptedLAPSUsername);
            SystemSettings.SetValue("ActiveDirectory", "Password", _encryptedLAPSPassword);
            SystemSettings.SetValue("ActiveDirectory", "Entropy1", _additionalData1);
            SystemSettings.SetValue("ActiveDirectory", "Entropy2", _additionalData2);
        }

        /// <summary>
        /// Goes through the blank branch of the string overload, so the caches and fields become
        /// null and null is persisted under all four keys.
        /// </summary>
        public static void ClearLAPSUsernameAndPassword()
        {
            SetLDAPCredentials((string)null, (string)null);
        }

        /// <summary>
        /// Reports whether all four stored values are present, after the same one-time load as
        /// GetLDAPCredentials. It never decrypts, so true does not show that decryption will
        /// succeed.
        /// </summary>
        public static bool LDAPCredentialsSet()
        {
            if (!_hasUsernamePasswordBeenRead)
            {
                // The same keys and flag handling as in GetLDAPCredentials; the two copies must
                // stay identical so either method can perform the first load.
                _encryptedLAPSUsername = SystemSettings.GetBinary("ActiveDirectory", "Username", null);
                _encryptedLAPSPassword = SystemSettings.GetBinary("ActiveDirectory", "Password", null);
                _additionalData1 = SystemSettings.GetBinary("ActiveDirectory", "Entropy1", null);
                _additionalData2 = SystemSettings.GetBinary("ActiveDirectory", "Entropy2", null);
                _hasUsernamePasswordBeenRead = true;
            }
            return _encryptedLAPSUsername != null && _encryptedLAPSPassword != null && _additionalData1 != null && _additionalData2 != null;
        }
        
        /// <summary>
        /// Builds query options for forest-level lookups. Several values are fixed here rather than
        /// read from settings: Flags is DefaultRODC, MaxResults is 0, TimeoutMinutes is 5 and
        /// multi-forest authentication is on. With includeCredentials false, Username and Password
        /// stay null and the credential store is not read.
        /// </summary>
        public static DomainQueryConfig ForestQueryConfig(bool includeCredentials = true)
        {
            string username = null;
            string password = null;
            if (includeCredentials)
            {
                GetLDAPCredentials(out username, out password);
            }

            // Loads the enabled-domain list even though this config passes EnabledDomainGuids as
            // null, so afterwards EnabledDomains and the other builders use the cached list.
            if (!_loadedEnabledDomains)
            {
                GetEnabledDomains();
                _loadedEnabledDomains = true;
            }
            // ChaseAllReferrals, TryToFindDCInSameSite and any other option not listed keep
            // whatever DomainQueryConfig initialises them to.
            return new DomainQueryConfig()
            {
                DomainOrder = MultipleDomainPreference,
                Flags = DomainFlags.DefaultRODC,
                MaxResults = 0,
                TimeoutMinutes = 5,
                LDAPPort = LDAPPort,
                LDAPPort_SSL = LDAPPortSSL,
                LDAPGlobalCatalogPort = GlobalCatalogPort,
                LDAPSGlobalCatalogPort_SSL = GlobalCatalogPortSSL,
                LDAPSSLEnabled = EnableLDAPSSL,
                Username = username,
                Password = password,
                EnableMultiForestAuthentication = true,
                EnabledDomainGuids = null,
                MeasurePerformance = MeasurePerformance,
                UseLDAPForNetBIOSUnshortening = UseLdapForDomainUnshortening
            };
        }

        /// <summary>
        /// Builds options for user lookups from the user flags and user query limits plus the
        /// shared connection settings. EnabledDomainGuids gets the cached list, which is null when
        /// no domain is enabled.
        /// </summary>
        public static DomainQueryConfig DomainUserQueryConfig(bool includeCredentials = true)
        {
            string username = null;
            string password = null;
            if (includeCredentials)
            {
                GetLDAPCredentials(out username, out password);
            }

            if (!_loadedEnabledDomains)
            {
                GetEnabledDomains();
                _loadedEnabledDomains = true;
            }

            // Each property getter read here may do its own first load from settings, so the first
            // build of a config can read many keys.
            return new DomainQueryConfig()
            {
                DomainOrder = MultipleDomainPreference,
                Flags = UserFlags,
                MaxResults = UserADQueryMaximumResults,
                TimeoutMinutes = UserADQueryTimeoutMins,
                LDAPPort = LDAPPort,
                LDAPPort_SSL = LDAPPortSSL,
                LDAPGlobalCatalogPort = GlobalCatalogPort,
                LDAPSGlobalCatalogPort_SSL = GlobalCatalogPortSSL,
                LDAPSSLEnabled = EnableLDAPSSL,
                Username = username,
                Password = password,
                EnableMultiForestAuthentication = EnableMultiForestAuthentication,
                EnabledDomainGuids = _enabledDomains,
                MeasurePerformance = MeasurePerformance,
                ChaseAllReferrals = EnableADReferralChasing,
                TryToFindDCInSameSite = TryToGetDomainControllersInSameSite,
                UseLDAPForNetBIOSUnshortening = UseLdapForDomainUnshortening,
                UseSlowGroupRecursion = UseSlowGroupRecursion
            };
        }

        /// <summary>
        /// Uses the group flags but the user query limits, UserADQueryMaximumResults and
        /// UserADQueryTimeoutMins. It is the only builder that sets QueuedGroupMembersCheckEnabled.
        /// </summary>
        public static DomainQueryConfig DomainGroupQueryConfig(bool includeCredentials = true)
        {
            string username = null;
            string password = null;
            if (includeCredentials)
            {
                GetLDAPCredentials(out username, out password);
            }

            if (!_loadedEnabledDomains)
            {
                GetEnabledDomains();
                _loadedEnabledDomains = true;
            }

            return new DomainQueryConfig()
            {
                DomainOrder = MultipleDomainPreference,
                Flags = GroupFlags,
                MaxResults = UserADQueryMaximumResults,
                TimeoutMinutes = UserADQueryTimeoutMins,
                LDAPPort = LDAPPort,
                LDAPPort_SSL = LDAPPortSSL,
                LDAPGlobalCatalogPort = GlobalCatalogPort,
                LDAPSGlobalCatalogPort_SSL = GlobalCatalogPortSSL,
                LDAPSSLEnabled = EnableLDAPSSL,
                Username = username,
                Password = password,
                EnableMultiForestAuthentication = EnableMultiForestAuthentication,
                EnabledDomainGuids = _enabledDomains,
                MeasurePerformance = MeasurePerformance,
                QueuedGroupMembersCheckEnabled = QueuedGroupMembersCheckEnabled,
                ChaseAllReferrals = EnableADReferralChasing,
                TryToFindDCInSameSite = TryToGetDomainControllersInSameSite,
                UseLDAPForNetBIOSUnshortening = UseLdapForDomainUnshortening,
                UseSlowGroupRecursion = UseSlowGroupRecursion
            };
        }
                
        /// <summary>
        /// Builds options for computer lookups from the computer flags and limits. It does not set
        /// EnableMultiForestAuthentication or UseSlowGroupRecursion, and it alone sets
        /// UseVLVForDeviceLookup and the manual referral flags.
        /// </summary>
        public static DomainQueryConfig DomainComputerQueryConfig(bool includeCredentials = true)
        {
            string username = null;
            string password = null;
            if (includeCredentials)
            {
                GetLDAPCredentials(out username, out password);
            }

            if (!_loadedEnabledDomains)
            {
                GetEnabledDomains();
                _loadedEnabledDomains = true;
            }            

            DomainQueryConfig q = new DomainQueryConfig()
            {
                DomainOrder = MultipleDomainPreference,
                Flags = ComputerFlags,
                MaxResults = ComputerADQueryMaximumResults,
                TimeoutMinutes = ComputerADQueryTimeoutMins,
                LDAPPort = LDAPPort,
                LDAPPort_SSL = LDAPPortSSL,
                LDAPGlobalCatalogPort = GlobalCatalogPort,
                LDAPSGlobalCatalogPort_SSL = GlobalCatalogPortSSL,
                LDAPSSLEnabled = EnableLDAPSSL,
                Username = username,
                Password = password,
                EnabledDomainGuids = _enabledDomains,
                MeasurePerformance = MeasurePerformance,
                ChaseAllReferrals = EnableADReferralChasing,
                TryToFindDCInSameSite = TryToGetDomainControllersInSameSite,
                UseLDAPForNetBIOSUnshortening = UseLdapForDomainUnshortening,
                UseVLVForDeviceLookup = UseVLVForComputerPagination
            };

            // The branches are exclusive, so at most one ReferralChasingTo* flag is set.
            // LogAndExit, or any unnamed stored value, sets none.
            if (ManualReferralHandling == ManualReferralHandlingOption.UseHostAndPort)
            {
                q.ReferralChasingToHost = true;
            }
            else if (ManualReferralHandling == ManualReferralHandlingOption.UsePath)
            {
                q.ReferralChasingToPath = true;
            }
            else if (ManualReferralHandling == ManualReferralHandlingOption.UseUri)
            {
                q.ReferralChasingToUri = true;
            }

            return q;
        }
        

        /// <summary>
        /// Normalises a flag set. None is replaced by defaultValue. Where a Default* group is fully
        /// present together with its matching Only* restriction, the Only* bits are removed. If no
        /// Default* group is fully present, the whole value, other bits included, is replaced by
        /// defaultValue. Each test compares the masked value with the full mask, so a group counts
        /// only when all of its bits are set.
        /// </summary>
        private static DomainFlags ValidateDomainFlagValue(DomainFlags flags, DomainFlags defaultValue)
        {
            DomainFlags value = flags;
            if (value == DomainFlags.None)
            {
                value = defaultValue;
            }
            // For example, a value holding both DefaultRODC and OnlyReferralDCs has its
            // OnlyReferralDCs bits cleared here.
            if ((value & DomainFlags.DefaultRODC) == DomainFlags.DefaultRODC && (value & DomainFlags.OnlyReferralDCs) == DomainFlags.OnlyReferralDCs)
            {
                value = value & ~DomainFlags.OnlyReferralDCs;
            }
            if ((value & DomainFlags.DefaultRW) == DomainFlags.DefaultRW && (value & DomainFlags.OnlyWritable) == DomainFlags.OnlyWritable)
            {
                value = value & ~DomainFlags.OnlyWritable;
            }
            if ((value & DomainFlags.DefaultROOnly) == DomainFlags.DefaultROOnly && (value & DomainFlags.OnlyReadOnly) == DomainFlags.OnlyReadOnly)
            {
                value = value & ~DomainFlags.OnlyReadOnly;
            }
            // Runs after the clearing steps, so it judges the value those steps produced; a value
            // with no complete Default* group falls back to defaultValue.
            if ((value & DomainFlags.DefaultRODC) != DomainFlags.DefaultRODC && (value & DomainFlags.DefaultRW) != DomainFlags.DefaultRW && (value & DomainFlags.DefaultROOnly) != DomainFlags.DefaultROOnly)
            {
                value = defaultValue;
            }
            return value;
        }
        #region other configuration options
        /// <summary>
        /// Returns true when the refresh interval has passed since LastUpdate, or, on an
        /// initialising call, when the install, service-start or build flag asks for it. It
        /// consumes both first-run flags on every call, initialising or not. It never writes
        /// LastUpdate, so the time test keeps returning true until the caller sets LastUpdate.
        /// </summary>
        public static bool IsActiveDirectoryUpdatePending(bool initialising)
        {
            // For example, with LastUpdate at 10:00 and an interval of 3600 seconds, any call
            // after 11:00 reports an update. Adding the interval to a LastUpdate near
            // DateTime.MaxValue would throw, since DateTime addition past the maximum raises
            // ArgumentOutOfRangeException.
            bool update = LastUpdate + new TimeSpan(0, 0, UpdateFrequencyInSeconds) < DateTime.Now;
            // The single & evaluates both sides, so all three getters are read even when
            // initialising is false; the result is the same as with &&.
            if (((IsFirstRunSinceInstall || UpdateOnServiceStart) || FirstRunUpdateBuild) & initialising)
            {
                update = true;
            }

            // Cleared on the first call after install, so only that call's initialising argument
            // decides whether the install flag forces an update.
            if (IsFirstRunSinceInstall)
            {
                IsFirstRunSinceInstall = false;
            }

            if (FirstRunUpdateBuild)
            {
                FirstRunUpdateBuild = false;
            }
            return update;
        }

        /// <summary>
        /// Looks up the default domain name and passes it to the database's
        /// User.UpdateEmptyDomains. When the lookup throws or yields a blank name, the problem is
        /// logged and the database is left alone.
        /// </summary>
        public static void PopulateNullDomains()
        {
            string domainName = null;
            try
            {
                domainName = DomainHelper.GetDefaultDomainName(MultipleDomainPreference);  
            }
            catch (Exception ex)
            {
                // The exception is logged but not rethrown; domainName stays null, so the
                // blank-name check below ends the method.
                Log.WriteException("Failed to read domain information.", ex);
            }
            if (string.IsNullOrWhiteSpace(domainName))
            {
                Log.Write("Failed to get current domain name.", LogCat.Warning);
                return;
            }

            Log.Write("Setting Null user domains to {0}.", LogCat.Warning, domainName);
            LAPSUIDB.ActiveDirectory.User.UpdateEmptyDomains(domainName);
        }

        /// <summary>
        /// Replaces the cached list with the keys whose value is true and writes every entry, true
        /// or false, as a boolean under the Domain section. Unlike GetEnabledDomains, an all-false
        /// dictionary leaves an empty list rather than null, and stored domains absent from the
        /// dictionary keep their stored values.
        /// </summary>
        public static void SetEnabledDomains(Dictionary<string, bool> domainList)
        {
            // The load flag is not set here, so if no load has happened yet, the next access
            // through a loader reloads the list from settings and replaces this one.
            _enabledDomains = domainList.Where(d => d.Value == true).Select(d => d.Key).ToList();
            foreach (var domain in domainList)
            {
                // Entries are written one at a time, so a failure part-way leaves earlier entries
                // stored while _enabledDomains already holds the new list.
                SystemSettings.SetValue("Domain", domain.Key, domain.Value);
            }
        }

        /// <summary>
        /// Reads every boolean under the Domain section and keeps the keys set to true. An empty
        /// result becomes null, so EnabledDomains and the query configs see null rather than an
        /// empty list. Callers set _loadedEnabledDomains themselves after calling it.
        /// </summary>
        private static void GetEnabledDomains()
        {
            _enabledDomains = SystemSettings.GetBooleans("Domain").Where(d => d.Value == true).Select(d => d.Key).ToList<string>();
            if (_enabledDomains.Count == 0) _enabledDomains = null;
        }

        /// <summary>
        /// Forces the one-time load ahead of use. Once any loader has run, later calls do nothing,
        /// and nothing in this class rereads the Domain section.
        /// </summary>
        public static void LoadEnabledDomains()
        {
            if (!_loadedEnabledDomains)
            {
                GetEnabledDomains();
                _loadedEnabledDomains = true;
            }
        }
        #endregion
    }
}
