/*
 * Holds the logging and history settings kept in the SystemSettings store under the "Log" section,
 * plus a database migration status code. Each getter goes to the store only while its
 * config-property field reports no value, and keeps what it reads in that field. Each setter
 * updates the field and writes through to the store straight away. SetDefaults seeds the same keys
 * from the fields' default values, so the key strings there must match the ones the accessors use.
 */
namespace zentenix.lapsui.configuration
{
    public static class LogSettings
    {
        /// <summary>
        /// These defaults are passed as the fallback to each store read and are also what
        /// SetDefaults seeds: Info level, 30 days of history, no Windows event log actions,
        /// buffering on and 10 MB files.
        /// </summary>
        private static EnumConfigProperty<log.LogCat> _logLevel = new EnumConfigProperty<log.LogCat>(log.LogCat.Info);
        private static Int32ConfigProperty _historyFileMaxAgeDays = new Int32ConfigProperty(30, min: 1, max: 4000);
        private static EnumConfigProperty<lapsui.db.LAPSDB.History.HistoryAction> _logActionsToWindowsEventLog = new EnumConfigProperty<db.LAPSDB.History.HistoryAction>(lapsui.db.LAPSDB.History.HistoryAction.None);
        private static BooleanConfigProperty _enableBuffering = new BooleanConfigProperty(true);
        private static Int32ConfigProperty _maxLogFileSizeMB = new Int32ConfigProperty(10, min: 1, max: 100);

        public static int MaxLogFileSizeMB
        {
            get
            {
                if (!_maxLogFileSizeMB.HasValue)
                {
                    _maxLogFileSizeMB.Value = db.common.Settings.SystemSettings.GetInt32("Log", "MaxLogFileSizeMB", _maxLogFileSizeMB.DefaultValue);
                }
                return _maxLogFileSizeMB.Value;
            }
            set
            {
                _maxLogFileSizeMB.Value = value;
                db.common.Settings.SystemSettings.SetValue("Log", "MaxLogFileSizeMB", _maxLogFileSizeMB.Value);
            }
        }

        public static log.LogCat LogLevel
        {
            get
            {
                if (!_logLevel.HasValue)
                {
                    // The level is stored as its underlying integer and cast back without a check,
                    // so any stored number becomes a LogCat value.
                    _logLevel.Value = (log.LogCat)db.common.Settings.SystemSettings.GetInt32("Log", "Level", (int)_logLevel.DefaultValue);
                }
                return _logLevel.Value;
            }
            set
            {
                _logLevel.Value = value;
                if (_logLevel.Value == log.LogCat.NotSpecified)
                { // Don't allow an invalid value, so set it to the default.
                    _logLevel.Value = _logLevel.DefaultValue;
                }
                // The corrected value is the one persisted, so a request for NotSpecified is
                // stored as Info.
                db.common.Settings.SystemSettings.SetValue("Log", "Level", (int)_logLevel.Value);
            }
        }


        public static int HistoryFileMaxAgeDays
        {
            get
            {
                if (!_historyFileMaxAgeDays.HasValue)
                {
                    // The store key is HistoryMaxAge, not the property name; the setter and
                    // SetDefaults use the same string, so all three must change together.
                    _historyFileMaxAgeDays.Value = db.common.Settings.SystemSettings.GetInt32("Log", "HistoryMaxAge", _historyFileMaxAgeDays.DefaultValue);
                }
                return _historyFileMaxAgeDays.Value;
            }
            set
            {
                _historyFileMaxAgeDays.Value = value;
                db.common.Settings.SystemSettings.SetValue("Log", "HistoryMaxAge", _historyFileMaxAgeDays.Value);
            }
        }

        public static lapsui.db.LAPSDB.History.HistoryAction LogActionsToWindowsEventLog
        {
            get
            {
                if (!_logActionsToWindowsEventLog.HasValue)
                {
                    // Unlike the other getters, this passes a literal 0 rather than DefaultValue
                    // as the fallback, and it widens the int it reads to long before the enum
                    // cast.
                    _logActionsToWindowsEventLog.Value = (lapsui.db.LAPSDB.History.HistoryAction)(long)db.common.Settings.SystemSettings.GetInt32("Log", "WindowsEventLog", 0);
                }
                return _logActionsToWindowsEventLog.Value;
            }
            set
            {
                _logActionsToWindowsEventLog.Value = value;
                // Persisted as an int, matching the GetInt32 read in the getter.
                db.common.Settings.SystemSettings.SetValue("Log", "WindowsEventLog", (int)_logActionsToWindowsEventLog.Value);
            }
        }



        public static bool EnableLogBuffering
        {
            get
            {
                if (!_enableBuffering.HasValue)
                {
                    _enableBuffering.Value = db.common.Settings.SystemSettings.GetBoolean("Log", "EnableBuffering", _enableBuffering.DefaultValue);
                }
                return _enableBuffering.Value;
            }
            set
            {
                _enableBuffering.Value = value;
                db.common.Settings.SystemSettings.SetValue("Log", "EnableBuffering", _enableBuffering.Value);
            }
        }


        public static void SetDefaults()
        {
            // Each call uses the same section and key as its accessor; WindowsEventLog is seeded
            // from the enum DefaultValue, while its getter falls back to 0.
            db.common.Settings.SystemSettings.SetDefault("Log", "Level", (int)_logLevel.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("Log", "HistoryMaxAge", _historyFileMaxAgeDays.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("Log", "WindowsEventLog", (int)_logActionsToWindowsEventLog.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("Log", "EnableBuffering", _enableBuffering.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("Log", "MaxLogFileSizeMB", _maxLogFileSizeMB.DefaultValue);
        }


        public static void ApplyUpdates(int newVersion)
        {

        }
    }

    public class MigrationStatus
    {
        /// <summary>
        /// Not cached: each get reads the DBMigration StatusCode key from the store with 0 as the
        /// fallback, and each set writes straight through.
        /// </summary>
        public static int MigrationStatusCode
        {
            get
            {
                return db.common.Settings.SystemSettings.GetInt32("DBMigration", "StatusCode", 0);
            }
            set
            {
                db.common.Settings.SystemSettings.SetValue("DBMigration", "StatusCode", value);
            }
        }
    }
}
