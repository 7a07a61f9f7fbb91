/*
 * Holds four user settings as static properties, each backed by a config-property field that
 * caches its value. A getter reads the "User" section of SystemSettings only while its field has
 * no value, falls back to the field's default, and from then on returns the cached value. A setter
 * updates the cache and writes the store at once. SetDefaults registers the same four keys with
 * their defaults, so each key string there must match the one its property uses.
 */
using zentenix.lapsui.db.common.Settings;

namespace zentenix.lapsui.configuration
{
    public static class UserSettings
    {
        /// <summary>
        /// The aliases share the numbers 0, 1 and 2, so each alias compares equal to its canonical
        /// member. .NET does not fix which name Enum.ToString returns for a shared value, so
        /// compare values rather than names.
        /// </summary>
        public enum SelfServiceCleanupModeValue
        {
            Disabled = 0,
            DeleteMoved = 1,
            DeleteRenamed = 2,
            None = Disabled, ComputerGroup_Moved = DeleteMoved, Moved = DeleteMoved, CheckIfDeviceRemovedFromDomain = DeleteMoved, ComputerGroup_Renamed = DeleteRenamed, Renamed = DeleteRenamed, CheckIfDeviceRenamed = DeleteRenamed
        }

        /// <summary>
        /// The default cookie name is "sessionid". It is stored in the "User" section under the
        /// property name.
        /// </summary>
        private static StringConfigProperty _sessionCookieName = new StringConfigProperty("sessionid");
        public static string SessionCookieName
        {
            get
            {
                if (!_sessionCookieName.HasValue) _sessionCookieName.Value = SystemSettings.GetString("User", nameof(SessionCookieName), _sessionCookieName.DefaultValue);
                return _sessionCookieName.Value;
            }
            set
            {
                _sessionCookieName.Value = value;
                // A blank or whitespace-only value falls back to the default before it is
                // persisted, so setting "  " stores and returns "sessionid".
                if (string.IsNullOrWhiteSpace(_sessionCookieName.Value)) _sessionCookieName.Value = _sessionCookieName.DefaultValue;

                SystemSettings.SetValue("User", nameof(SessionCookieName), _sessionCookieName.Value);
            }
        }

        private static BooleanConfigProperty _preventSelfAuthorising = new BooleanConfigProperty(false);
        public static bool PreventSelfAuthorising
        {
            get
            {
                if (!_preventSelfAuthorising.HasValue) _preventSelfAuthorising.Value = SystemSettings.GetBoolean("User", nameof(PreventSelfAuthorising), _preventSelfAuthorising.DefaultValue);
                return _preventSelfAuthorising.Value;
            }
            set
            {
                _preventSelfAuthorising.Value = value;

                SystemSettings.SetValue("User", nameof(PreventSelfAuthorising), _preventSelfAuthorising.Value);
            }
        }

        private static BooleanConfigProperty _enabledAdvancedBreadcrumbs = new BooleanConfigProperty(false);
        public static bool EnabledAdvancedBreadcrumbs
        {
            get
            {
                if (!_enabledAdvancedBreadcrumbs.HasValue) _enabledAdvancedBreadcrumbs.Value = SystemSettings.GetBoolean("User", nameof(EnabledAdvancedBreadcrumbs), _enabledAdvancedBreadcrumbs.DefaultValue);
                return _enabledAdvancedBreadcrumbs.Value;
            }
            set
            {
                _enabledAdvancedBreadcrumbs.Value = value;

                SystemSettings.SetValue("User", nameof(EnabledAdvancedBreadcrumbs), _enabledAdvancedBreadcrumbs.Value);
            }
        }

        /// <summary>
        /// Starts as Disabled (0) when the store has no entry for this key.
        /// </summary>
        private static EnumConfigProperty<SelfServiceCleanupModeValue> _selfServiceCleanupMode = new EnumConfigProperty<SelfServiceCleanupModeValue>(SelfServiceCleanupModeValue.Disabled);
        public static SelfServiceCleanupModeValue SelfServiceCleanupMode
        {
            get
            {
                if (!_selfServiceCleanupMode.HasValue) _selfServiceCleanupMode.Value = SystemSettings.GetEnum("User", nameof(SelfServiceCleanupMode), _selfServiceCleanupMode.DefaultValue);
                return _selfServiceCleanupMode.Value;
            }
            set
            {
                _selfServiceCleanupMode.Value = value;

                SystemSettings.SetValue("User", nameof(SelfServiceCleanupMode), _selfServiceCleanupMode.Value);
            }
        }

        public static void SetDefaults()
        {
            // These keys are built with nameof, so renaming a property changes the key it reads,
            // writes and registers here.
            SystemSettings.SetDefault("User", nameof(SessionCookieName), _sessionCookieName.DefaultValue);
            SystemSettings.SetDefault("User", nameof(PreventSelfAuthorising), _preventSelfAuthorising.DefaultValue);
            SystemSettings.SetDefault("User", nameof(EnabledAdvancedBreadcrumbs), _enabledAdvancedBreadcrumbs.DefaultValue);
            SystemSettings.SetDefault("User", nameof(SelfServiceCleanupMode), _selfServiceCleanupMode.DefaultValue);
        }

        public static void ApplyUpdates(int newVersion)
        {

        }
    }
}
