/*
 * Holds the computer management settings as static values, loaded lazily from the
 * ComputerManagement section of SystemSettings. It also keeps per-task enabled flags in the
 * ComputerManagementTasks section, keyed by task GUID. Each property reads the stored value on
 * first access and caches it in a ConfigProperty, which clamps numbers to their range; setters
 * clamp, cache and write back the clamped value. SetDefaults registers every default and then
 * moves settings from older section layouts into the current ones.
 */
using zentenix.lapsui.db.common.Settings;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.lapsui.configuration
{
    public static class ComputerManagement
    {
        /// <summary>
        /// Default 16, allowed 1 to 256. A stored or assigned value outside that range is clamped,
        /// so 0 gives 1 and 300 gives 256.
        /// </summary>
        private static Int32ConfigProperty _maxThreads = new Int32ConfigProperty(16, 1, 256);

        public static int MaxThreads
        {
            get
            {
                // The store is read only while nothing is cached. After that, changes made to the
                // stored setting other than through this setter are not seen here.
                if (!_maxThreads.HasValue) _maxThreads.Value = SystemSettings.GetInt32("ComputerManagement", "MaxThreads", _maxThreads.DefaultValue);
                return _maxThreads.Value;
            }
            set
            {
                // Validate runs inside the Value setter, so the value written to the store is the
                // clamped one.
                _maxThreads.Value = value;
                SystemSettings.SetValue("ComputerManagement", "MaxThreads", _maxThreads.Value);
            }
        }

        private static Int32ConfigProperty _maxBatchSize = new Int32ConfigProperty(16, 1, 256);

        public static int MaxBatchSize
        {
            get
            {
                if (!_maxBatchSize.HasValue) _maxBatchSize.Value = SystemSettings.GetInt32("ComputerManagement", "MaxBatchSize", _maxBatchSize.DefaultValue);
                return _maxBatchSize.Value;
            }
            set
            {
                _maxBatchSize.Value = value;
                SystemSettings.SetValue("ComputerManagement", "MaxBatchSize", _maxBatchSize.Value);
            }
        }

        /// <summary>
        /// Default 60 minutes, range 5 to 43200 minutes, which is 30 days.
        /// </summary>
        private static Int32ConfigProperty _queuedMaxAgeInMins = new Int32ConfigProperty(60, 5, 43200);

        public static int QueuedMaxAgeInMins
        {
            get
            {
                // The stored key is QueuedMaxAge, without the InMins suffix; the migration below
                // writes the same key.
                if (!_queuedMaxAgeInMins.HasValue) _queuedMaxAgeInMins.Value = SystemSettings.GetInt32("ComputerManagement", "QueuedMaxAge", _queuedMaxAgeInMins.DefaultValue);
                return _queuedMaxAgeInMins.Value;
            }
            set
            {
                _queuedMaxAgeInMins.Value = value;
                SystemSettings.SetValue("ComputerManagement", "QueuedMaxAge", _queuedMaxAgeInMins.Value);
            }
        }

        /// <summary>
        /// Default 1440 minutes (one day), with the same 5 to 43200 range as the queued age.
        /// </summary>
        private static Int32ConfigProperty _completedMaxAgeInMins = new Int32ConfigProperty(1440, 5, 43200);

        public static int CompletedMaxAgeInMins
        {
            get
            {
                if (!_completedMaxAgeInMins.HasValue) _completedMaxAgeInMins.Value = SystemSettings.GetInt32("ComputerManagement", "CompletedMaxAge", _completedMaxAgeInMins.DefaultValue);
                return _completedMaxAgeInMins.Value;
            }
            set
            {
                _completedMaxAgeInMins.Value = value;
                SystemSettings.SetValue("ComputerManagement", "CompletedMaxAge", _completedMaxAgeInMins.Value);
            }
        }

        private static BooleanConfigProperty _useLocalAdminCredentials = new BooleanConfigProperty(false);

        public static bool UseLocalAdminCredentials
        {
            get
            {
                if (!_useLocalAdminCredentials.HasValue) _useLocalAdminCredentials.Value = SystemSettings.GetBoolean("ComputerManagement", "UseLocalAdminCredentials", _useLocalAdminCredentials.DefaultValue);
                return _useLocalAdminCredentials.Value;
            }
            set
            {
                _useLocalAdminCredentials.Value = value;
                SystemSettings.SetValue("ComputerManagement", "UseLocalAdminCredentials", _useLocalAdminCredentials.Value);
            }
        }

        /// <summary>
        /// The string property starts with HasValue false, so the first read consults the store,
        /// falling back to administrator.
        /// </summary>
        private static StringConfigProperty _localAdminUsername = new StringConfigProperty("administrator");

        public static string LocalAdminUsername
        {
            get
            {
                if (!_localAdminUsername.HasValue) _localAdminUsername.Value = SystemSettings.GetString("ComputerManagement", "LocalAdminUsername", _localAdminUsername.DefaultValue);
                return _localAdminUsername.Value;
            }
            set
            {
                _localAdminUsername.Value = value;
                SystemSettings.SetValue("ComputerManagement", "LocalAdminUsername", _localAdminUsername.Value);
            }
        }

        private static BooleanConfigProperty _clearManagementTasksOnServiceStart = new BooleanConfigProperty(false);

        public static bool ClearManagementTasksOnServiceStart
        {
            get
            {
                if (!_clearManagementTasksOnServiceStart.HasValue) _clearManagementTasksOnServiceStart.Value = SystemSettings.GetBoolean("ComputerManagement", "ClearManagementTasksOnServiceStart", _clearManagementTasksOnServiceStart.DefaultValue);
                return _clearManagementTasksOnServiceStart.Value;
            }
            set
            {
                _clearManagementTasksOnServiceStart.Value = value;
                SystemSettings.SetValue("ComputerManagement", "ClearManagementTasksOnServiceStart", _clearManagementTasksOnServiceStart.Value);
            }
        }

        /// <summary>
        /// Registers each setting's default in the store, then migrates older section layouts.
        /// </summary>
        public static void SetDefaults()
        {
            SystemSettings.SetDefault("ComputerManagement", "MaxThreads", _maxThreads.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "MaxBatchSize", _maxBatchSize.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "QueuedMaxAge", _queuedMaxAgeInMins.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "CompletedMaxAge", _completedMaxAgeInMins.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "UseLocalAdminCredentials", _useLocalAdminCredentials.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "LocalAdminUsername", _localAdminUsername.DefaultValue);
            SystemSettings.SetDefault("ComputerManagement", "ClearManagementTasksOnServiceStart", _clearManagementTasksOnServiceStart.DefaultValue);

            migrateLegacySettings();
        }

        public static void ApplyUpdates(int newVersion)
        {
        }

        /// <summary>
        /// Task flags are moved with SetDefault under the new section, carrying their old value,
        /// before the old key is cleared.
        /// </summary>
        private static void migrateLegacySettings()
        {
            // the ComputerManagement section previously held individual task settings, keyed by task GUID
            // these now occupy a newly created section

            // capture any keys which are booleans, log data values are just name / value pairs without a type
            Dictionary<string, bool> oldSettings = SystemSettings.GetBooleans("ComputerManagement");

            foreach (KeyValuePair<string, bool> setting in oldSettings)
            {
                // MaxThreads is excluded by name, and only keys that begin with an opening brace
                // are treated as task GUIDs.
                if (string.Compare(setting.Key, "MaxThreads", true) != 0 && setting.Key.StartsWith("{"))
                {
                    SystemSettings.SetDefault("ComputerManagementTasks", setting.Key, setting.Value);
                    SystemSettings.ClearValue("ComputerManagement", setting.Key);
                }
            }

            // the ComputerManagmentWorker previously stored settings in its own section
            // these now reside in ComputerManagement (although the values used to be polling frequencies)
            int queuedMaxAgeMins = SystemSettings.GetInt32("ComputerManagementWorker",
                            "QueuedMaxAge", _queuedMaxAgeInMins.DefaultValue);
            // Both ages are read without range checks. An old value of 2 is written as is and
            // becomes 5 only when the property is next read and clamped.
            int completedMaxAgeMins = SystemSettings.GetInt32("ComputerManagementWorker",
                            "CompletedMaxAge", _completedMaxAgeInMins.DefaultValue);

            // only store if not the default value
            if (queuedMaxAgeMins != _queuedMaxAgeInMins.DefaultValue) SystemSettings.SetValue("ComputerManagement", "QueuedMaxAge", queuedMaxAgeMins);
            if (completedMaxAgeMins != _completedMaxAgeInMins.DefaultValue) SystemSettings.SetValue("ComputerManagement", "CompletedMaxAge", completedMaxAgeMins);

            // delete old values
            SystemSettings.ClearValue("ComputerManagementWorker", "QueuedMaxAge");
            // These clears run on every call to SetDefaults, whether or not the old keys existed.
            SystemSettings.ClearValue("ComputerManagementWorker", "CompletedMaxAge");
        }

        /// <summary>
        /// A GUID with no stored entry counts as disabled.
        /// </summary>
        public static bool TaskIsEnabled(string guid)
        {
            return SystemSettings.GetBoolean("ComputerManagementTasks", guid, false);
        }

        public static void EnableTask(string guid)
        {
            SystemSettings.SetValue("ComputerManagementTasks", guid, true);
        }

        public static void DisableTask(string guid)
        {
            SystemSettings.SetValue("ComputerManagementTasks", guid, false);
        }

        /// <summary>
        /// Keeps only the entries whose stored flag is true from the full set returned by AllTasks.
        /// </summary>
        public static Dictionary<string, bool> AllEnabledTasks()
        {
            return AllTasks().Where(t => t.Value).ToDictionary(i => i.Key, i => i.Value);
        }

        /// <summary>
        /// Returns a list of all enabled and disabled tasks (in the form of Task GUIDs).
        /// </summary>
        public static Dictionary<string, bool> AllTasks()
        {
            return SystemSettings.GetBooleans("ComputerManagementTasks");
        }
    }
}
