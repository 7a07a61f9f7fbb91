using System;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Global Entra syncing settings. NOTE: THIS USES THE GLOBAL SETTINGS TABLE AND IS NOT
    /// PART OF REGULAR STORAGE. DO NOT USE THIS IN REGULAR APPS.
    ///
    /// THIS USES THE PROPERTIES OF SYSTEM CONFIG WITH SPECIAL GROUP NAME "GlobalEntraSettings".
    /// </summary>
    public static class GlobalEntraSettings
    {
        #region private fields

        private static BooleanConfigProperty _useDeviceIdForLocalCreds = new BooleanConfigProperty(false);

        private static BooleanConfigProperty _localCredentialsExplicitPropertyList = new BooleanConfigProperty(true);

        private static BooleanConfigProperty _localCredentialsExpand = new BooleanConfigProperty(false);

        private static BooleanConfigProperty _localCredentialsExpandExplicit = new BooleanConfigProperty(false);

        private static StringConfigProperty _passwordCharacterEncoding = new StringConfigProperty("utf-8");

        /// <summary>
        /// Cache period in minutes, default 60, with a lower bound of 5 given to the property
        /// holder.
        /// </summary>
        private static Int32ConfigProperty _selfServiceCachePeriod = new Int32ConfigProperty(60, 5, Int32.MaxValue);

        private static BooleanConfigProperty _onlyShowWindowsDevices = new BooleanConfigProperty(true);

        private static string[] _additionalScopesCache = null;

        #endregion private fields

        #region public properties

        /// <summary>
        /// Read-only and cached once per process. The stored text is split on ';' or ',' with empty
        /// parts dropped; for example "a;,b" gives ["a","b"]. A blank value gives an empty array,
        /// never null.
        /// </summary>
        public static string[] AdditionalScopes
        {
            get
            {
                if (_additionalScopesCache == null)
                {
                    var scopesString = db.common.Settings.SystemSettings.GetString("GlobalEntraSettings", "AdditionalScopes", "");
                    if (string.IsNullOrWhiteSpace(scopesString))
                    {
                        _additionalScopesCache = new string[] { };
                    }
                    else
                    {
                        _additionalScopesCache = scopesString.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                    }
                }

                return _additionalScopesCache;
            }
        }

        /// <summary>
        /// Indicates whether or not the automatic local credentials pull specific data
        /// (true) or all data (false). Stored in global db. Sourced from database only.
        /// default = false.
        /// </summary>
        public static bool UseDeviceIdForLocalCreds
        {
            get
            {
                if (!_useDeviceIdForLocalCreds.HasValue)
                {
                    _useDeviceIdForLocalCreds.Value = db.common.Settings.SystemSettings.GetBoolean("GlobalEntraSettings", "UseDeviceIdForLocalCreds", _useDeviceIdForLocalCreds.DefaultValue);
                }

                return _useDeviceIdForLocalCreds.Value;
            }
            set
            {
                _useDeviceIdForLocalCreds.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "UseDeviceIdForLocalCreds", _useDeviceIdForLocalCreds.Value);
            }
        }

        /// <summary>
        /// Specifies whether or not LocalCredentials$expand SearchQuery Parameter uses
        /// explicit list of properties. Sourced from database only.
        /// default = true.
        /// </summary>
        public static bool LocalCredentialsExplicitPropertyList
        {
            get
            {
                if (!_localCredentialsExplicitPropertyList.HasValue)
                {
                    _localCredentialsExplicitPropertyList.Value = db.common.Settings.SystemSettings.GetBoolean("GlobalEntraSettings", "LocalCredentialsExplicitPropertyList", _localCredentialsExplicitPropertyList.DefaultValue);
                }

                return _localCredentialsExplicitPropertyList.Value;
            }
            set
            {
                _localCredentialsExplicitPropertyList.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "LocalCredentialsExplicitPropertyList", _localCredentialsExplicitPropertyList.Value);
            }
        }

        /// <summary>
        /// Specifies whether or not LocalCredentials are auto-populated in results stream (true) or
        /// not (false). Defaults to false. Is also effected by property
        /// LocalCredentialsExplicitPropertyList above.
        /// Sourced from database only.
        /// </summary>
        public static bool LocalCredentialsExpand
        {
            get
            {
                if (!_localCredentialsExpand.HasValue)
                {
                    _localCredentialsExpand.Value = db.common.Settings.SystemSettings.GetBoolean("GlobalEntraSettings", "LocalCredentialsExpand", _localCredentialsExpand.DefaultValue);
                }

                return _localCredentialsExpand.Value;
            }
            set
            {
                _localCredentialsExpand.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "LocalCredentialsExpand", _localCredentialsExpand.Value);
            }
        }

        /// <summary>
        /// When used in combination with explicit property list,
        /// specifies whether or not LocalCredentials are auto-populated in results stream (true) or
        /// not (false). Defaults to false.
        ///
        /// Sourced from database only.
        /// </summary>
        public static bool LocalCredentialsExpandExplicit
        {
            get
            {
                if (!_localCredentialsExpandExplicit.HasValue)
                {
                    _localCredentialsExpandExplicit.Value = db.common.Settings.SystemSettings.GetBoolean("GlobalEntraSettings", "LocalCredentialsExpandExplicit", _localCredentialsExpandExplicit.DefaultValue);
                }

                return _localCredentialsExpandExplicit.Value;
            }
            set
            {
                _localCredentialsExpandExplicit.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "LocalCredentialsExpandExplicit", _localCredentialsExpandExplicit.Value);
            }
        }


        /// <summary>
        /// Specifies encoding to use for password text.
        /// </summary>
        public static string PasswordCharacterEncoding
        {
            get
            {
                if (!_passwordCharacterEncoding.HasValue)
                {
                    _passwordCharacterEncoding.Value = db.common.Settings.SystemSettings.GetString("GlobalEntraSettings", "PasswordCharacterEncoding", _passwordCharacterEncoding.DefaultValue);
                }

                return _passwordCharacterEncoding.Value;
            }
            set
            {
                _passwordCharacterEncoding.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "PasswordCharacterEncoding", _passwordCharacterEncoding.Value);
            }
        }

        /// <summary>
        /// Specifies the length of time in minutes to keep cache data for self service devices.
        /// The default value is 60, which means that self-service cache data is cached for 60 minutes before
        /// the data is re-obtained from the endpoint.
        /// </summary>
        public static int SelfServiceCachePeriodInMins
        {
            get
            {
                if (!_selfServiceCachePeriod.HasValue)
                {
                    _selfServiceCachePeriod.Value = db.common.Settings.SystemSettings.GetInt32("GlobalEntraSettings", "SelfServiceCachePeriodInMins", _selfServiceCachePeriod.DefaultValue);
                }

                return _selfServiceCachePeriod.Value;
            }
            set
            {
                _selfServiceCachePeriod.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "SelfServiceCachePeriodInMins", _selfServiceCachePeriod.Value);
            }
        }

        /// <summary>
        /// Specifies whether or not only Windows devices should be synced. Defaults to true.
        /// </summary>
        public static bool OnlyShowWindowsDevices
        {
            get
            {
                if (!_onlyShowWindowsDevices.HasValue)
                {
                    _onlyShowWindowsDevices.Value = db.common.Settings.SystemSettings.GetBoolean("GlobalEntraSettings", "OnlyShowWindowsDevices", _onlyShowWindowsDevices.DefaultValue);
                }

                return _onlyShowWindowsDevices.Value;
            }
            set
            {
                _onlyShowWindowsDevices.Value = value;
                db.common.Settings.SystemSettings.SetValue("GlobalEntraSettings", "OnlyShowWindowsDevices", _onlyShowWindowsDevices.Value);
            }
        }

        #endregion public properties

        #region public methods

        /// <summary>
        /// AdditionalScopes defaults to an empty string, which reads as an empty array.
        /// SelfServiceCachePeriodInMins has no default written here, so reads fall back to the
        /// field default of 60.
        /// </summary>
        public static void SetDefaults()
        {
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "UseDeviceIdForLocalCreds", _useDeviceIdForLocalCreds.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "LocalCredentialsExplicitPropertyList", _localCredentialsExplicitPropertyList.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "LocalCredentialsExpand", _localCredentialsExpand.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "LocalCredentialsExpandExplicit", _localCredentialsExpandExplicit.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "PasswordCharacterEncoding", _passwordCharacterEncoding.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "AdditionalScopes", "");
            db.common.Settings.SystemSettings.SetDefault("GlobalEntraSettings", "OnlyShowWindowsDevices", _onlyShowWindowsDevices.DefaultValue);
        }

        #endregion public methods
    }
}
