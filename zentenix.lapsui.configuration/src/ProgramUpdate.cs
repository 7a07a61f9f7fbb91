/*
 * Tracks the program update settings and decides whether a newer release is known. The settings
 * live in the store under the ProgramUpdate section. A getter fetches from the store only while
 * its field has no value, and a setter updates the field and persists it. UpdateAvailable brings
 * three inputs together: Enabled, which depends on the check frequency; the running file version
 * from GetFileVersion; and the last version recorded by an update check. compareVersions compares
 * the two versions and UpdateAvailable holds the result in memory.
 */
using System;
using System.Text;
using log = zentenix.log;
using System.Reflection;
using System.Diagnostics;

namespace zentenix.lapsui.configuration
{
    public static class ProgramUpdate
    {
        /// <summary>
        /// The range allows 0 and -1, and both make Enabled return false, which forces
        /// UpdateAvailable to false.
        /// </summary>
        private static Int32ConfigProperty _updateCheckFrequencyDays = new Int32ConfigProperty(1, min: -1, max: 365);
        private static StringConfigProperty _lastUpdateCheckVersion = new StringConfigProperty(null);
        private static DateTimeConfigProperty _lastUpdate = new DateTimeConfigProperty(DateTime.MinValue, DateTime.MinValue, DateTime.MaxValue);
        private static StringConfigProperty _updateReleaseNotes = new StringConfigProperty(null);
        private static StringConfigProperty _updateUrl = new StringConfigProperty(null);
        private static StringConfigProperty _currentVersion = new StringConfigProperty(null);
        /// <summary>
        /// Null means not yet computed; the setter writes only this field and nothing to the store,
        /// so the value lasts only for the process.
        /// </summary>
        private static bool? _updateAvailable = null;

        /// <summary>
        /// Holds the cached product version of the entry assembly; a null or whitespace value makes
        /// GetFileVersion look it up again.
        /// </summary>
        private static string _currentFileVersion = null;

        public const string OVERLAPS_EXE_GUID = "{4e893f69-206d-49e3-af7e-5813a2cf0281}";
        public const string LEGACY_OVERLAPS_EXE_GUID = "{7c492133-379e-4918-82c3-1d8d2f9bee3a}";

        public static int UpdateCheckFrequencyDays
        {
            get
            {
                if (!_updateCheckFrequencyDays.HasValue)
                {
                    _updateCheckFrequencyDays.Value = db.common.Settings.SystemSettings.GetInt32("ProgramUpdate", "CheckFrequency", _updateCheckFrequencyDays.DefaultValue);
                }
                return _updateCheckFrequencyDays.Value;
            }
            set
            {
                _updateCheckFrequencyDays.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "CheckFrequency", _updateCheckFrequencyDays.Value);
            }
        }

        public static string LastUpdateCheckVersion
        {
            get
            {
                if (!_lastUpdateCheckVersion.HasValue)
                {
                    // Falls back to the running file version rather than the field default. So
                    // when the store returns the fallback, the two versions compare equal and no
                    // update is reported.
                    _lastUpdateCheckVersion.Value = db.common.Settings.SystemSettings.GetString("ProgramUpdate", "LastUpdateVersion", GetFileVersion());
                }
                return _lastUpdateCheckVersion.Value;
            }
            set
            {
                _lastUpdateCheckVersion.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "LastUpdateVersion", _lastUpdateCheckVersion.Value);
            }
        }

        public static DateTime LastUpdate
        {
            get
            {
                if (!_lastUpdate.HasValue)
                {
                    // Stored as a tick count in an Int64 key; the default DateTime.MinValue is 0
                    // ticks.
                    _lastUpdate.FromTicks(db.common.Settings.SystemSettings.GetInt64("ProgramUpdate", "LastUpdateCheck", _lastUpdate.DefaultValue.Ticks));
                }
                return _lastUpdate.Value;
            }
            set
            {
                _lastUpdate.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "LastUpdateCheck", _lastUpdate.ToTicks());
            }
        }

        public static string UpdateReleaseNotes
        {
            get
            {
                if (!_updateReleaseNotes.HasValue)
                {
                    _updateReleaseNotes.Value = db.common.Settings.SystemSettings.GetString("ProgramUpdate", "ReleaseNotes", _updateReleaseNotes.DefaultValue);
                }
                return _updateReleaseNotes.Value;
            }
            set
            {
                _updateReleaseNotes.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "ReleaseNotes", _updateReleaseNotes.Value);
            }
        }

        public static bool UpdateAvailable
        {
            get
            {
                // The Enabled test runs on every read, before the cache is consulted, so a value
                // assigned through the setter is ignored while checks are disabled.
                if (!Enabled())
                { // check is disabled, don't bother comparing the versions.
                    return false;
                }
                if (!_updateAvailable.HasValue)
                {
                    // The versions are compared once and the result is cached; later changes to
                    // LastUpdateCheckVersion do not change this result until the setter assigns a
                    // new value.
                    _updateAvailable = compareVersions();
                }
                return _updateAvailable.Value;
            }
            set
            {
                _updateAvailable = value;
            }
        }

        public static string UpdateURL
        {
            get
            {
                if (!_updateUrl.HasValue)
                {
                    _updateUrl.Value = db.common.Settings.SystemSettings.GetString("ProgramUpdate", "UpdateInfoURL", _updateUrl.DefaultValue);
                }
                return _updateUrl.Value;
            }
            set
            {
                _updateUrl.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "UpdateInfoURL", _updateUrl.Value);
            }
        }

        public static string CurrentVersion
        {
            get
            {
                if (!_currentVersion.HasValue)
                {
                    _currentVersion.Value = db.common.Settings.SystemSettings.GetString("ProgramUpdate", "CurrentVersion", _currentVersion.DefaultValue);
                }
                return _currentVersion.Value;
            }
            set
            {
                _currentVersion.Value = value;
                db.common.Settings.SystemSettings.SetValue("ProgramUpdate", "CurrentVersion", _currentVersion.Value);
            }
        }

        public static void SetDefaults()
        {
            db.common.Settings.SystemSettings.SetDefault("ProgramUpdate", "CheckFrequency", _updateCheckFrequencyDays.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("ProgramUpdate", "LastUpdateVersion", _lastUpdateCheckVersion.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("ProgramUpdate", "LastUpdateCheck", _lastUpdate.DefaultValue.Ticks);
            db.common.Settings.SystemSettings.SetDefault("ProgramUpdate", "ReleaseNotes", _updateReleaseNotes.DefaultValue);
            db.common.Settings.SystemSettings.SetDefault("ProgramUpdate", "UpdateInfoURL", _updateUrl.DefaultValue);
        }

        public static void ApplyUpdates(int newVersion)
        {

        }

        public static bool Enabled()
        {
            return UpdateCheckFrequencyDays > 0;
        }


        /// <summary>
        /// Returns the entry assembly's ProductVersion, read from its file on the first successful
        /// lookup and returned from the cache afterwards.
        /// </summary>
        public static string GetFileVersion()
        {
            if (!String.IsNullOrWhiteSpace(_currentFileVersion))
            {
                return _currentFileVersion;
            }

            try
            {
                // GetEntryAssembly can return null when the process is started from unmanaged
                // code; the exception that follows is caught below like any other failure.
                _currentFileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            }
            catch (Exception e)
            {
                log.Log.WriteException("Exception getting assembly version.", e);
                // The fallback is cached as well, so the failing lookup and its log entry happen
                // only once per process.
                _currentFileVersion = "1.0.0.0";
            }
            return _currentFileVersion;
        }


        private static bool compareVersions()
        {
            if (String.IsNullOrWhiteSpace(GetFileVersion()))
            {
                return false;
            }

            if (String.IsNullOrWhiteSpace(LastUpdateCheckVersion))
            {
                return false;
            }

            // Version parsing throws on strings it cannot read, such as a single number like "5"
            // or a ProductVersion with a text suffix like "2.1.0-beta". Any such failure counts as
            // no update.
            try
            {
                Version currentVersion = new Version(GetFileVersion());
                Version lastKnownVersion = new Version(LastUpdateCheckVersion);

                return lastKnownVersion > currentVersion;

            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
