/*
 * Holds the worker service's settings as static properties, each stored under the "Worker" section
 * through SystemSettings and cached in a static config-property field after its first read. Each
 * getter fetches from the store only while its field holds no value, passing the field's default
 * as the fallback, and each setter updates the field and then writes the value back. SetDefaults
 * hands every key's default to SystemSettings.SetDefault. IsReportEmailerJobPending combines the
 * report-emailer settings with Email.EmailIsEnabled to decide whether a report email is due.
 * MarkReportEmailAsRun stamps the last-run time that the next check measures from.
 */
using System;
using System.Text;
using zentenix.lapsui.db.common.Settings;

namespace zentenix.lapsui.configuration
{
    /// <summary>
    /// Worker settings
    /// </summary>
    public static class Worker
    {
        /// <summary>
        /// Values for report emailer
        /// </summary>
        [Flags]
        public enum ReportEmailerReportSelect
        {
            /// <summary>
            /// None
            /// </summary>
            None = 0,

            /// <summary>
            /// Computer accounts with expired password
            /// </summary>
            ComputersWithExpiredPassword = 0x01,

            /// <summary>
            /// Computer accounts with no passwords
            /// </summary>
            ComputersWithNoPassword = 0x02,

            /// <summary>
            /// Justifications raised
            /// </summary>
            Justifications = 0x04,

            /// <summary>
            /// Authorisation system
            /// </summary>
            AuthorisationSystem = 0x08,


            /// <summary>
            /// All
            /// </summary>
            All = ComputersWithExpiredPassword | ComputersWithNoPassword | Justifications | AuthorisationSystem,
            // caller spellings, by bit value (posted as 1, 2, 4, 8)
            ExpiredLAPS = ComputersWithExpiredPassword, OnlyExpiredPasswords = ComputersWithExpiredPassword, Expiring = ComputersWithExpiredPassword,
            NoLAPS = ComputersWithNoPassword, NoEmails = ComputersWithNoPassword, Expired = ComputersWithNoPassword,
            UnreadJustifications = Justifications, AuthRequests = Justifications,
            UnreadAuthorisationRequests = AuthorisationSystem, LAPSWANNY = AuthorisationSystem
        }

        /// <summary>
        /// Enable worker logging
        /// Default=True
        /// </summary>
        public static bool EnableWorkerLogging
        {
            get
            {
                if (!_enableWorkerLogging.HasValue)
                    _enableWorkerLogging.Value =
                        SystemSettings.GetBoolean("Worker", "EnableWorkerLogging", _enableWorkerLogging.DefaultValue);

                return _enableWorkerLogging.Value;
            }
            set
            {
                // The cache is updated before the write, so if SetValue throws, this process keeps
                // returning the new value while the store may still hold the old one.
                _enableWorkerLogging.Value = value;

                // write
                SystemSettings.SetValue("Worker", "EnableWorkerLogging", _enableWorkerLogging.Value);
            }
        }
        /// <summary>
        /// Static and shared by every caller in the process; its default true is both the fallback
        /// for the first read and what SetDefaults passes for "EnableWorkerLogging".
        /// </summary>
        static BooleanConfigProperty _enableWorkerLogging = new BooleanConfigProperty(true);

        /// <summary>
        /// Enable internal user querying process
        /// Default=false
        /// </summary>
        public static bool EnableLegacyWorkerSystem
        {
            get
            {
                if (!_enableLegacyWorkerSystem.HasValue)
                    _enableLegacyWorkerSystem.Value =
                        SystemSettings.GetBoolean("Worker", "EnableLegacyWorkerSystem", _enableLegacyWorkerSystem.DefaultValue);

                return _enableLegacyWorkerSystem.Value;
            }
            set
            {
                _enableLegacyWorkerSystem.Value = value;

                // write
                SystemSettings.SetValue("Worker", "EnableLegacyWorkerSystem", _enableLegacyWorkerSystem.Value);
            }
        }
        static BooleanConfigProperty _enableLegacyWorkerSystem = new BooleanConfigProperty(false);

        /// <summary>
        /// The thread timeout for the main worker (milliseconds)
        /// Default=5 mins (300,000 ms)
        /// </summary>
        public static int MainWorkerThreadTimeout
        {
            // The value is in milliseconds: the default 300000 ms is 5 × 60 × 1000, or five
            // minutes.
            get
            {
                if (!_mainWorkerThreadTimeout.HasValue)
                    _mainWorkerThreadTimeout.Value =
                        SystemSettings.GetInt32("Worker", "MainWorkerThreadTimeout", _mainWorkerThreadTimeout.DefaultValue);

                return _mainWorkerThreadTimeout.Value;
            }
            set
            {
                _mainWorkerThreadTimeout.Value = value;

                // write
                SystemSettings.SetValue("Worker", "MainWorkerThreadTimeout", _mainWorkerThreadTimeout.Value);
            }
        }
        /// <summary>
        /// Constructed with default 300000 and range arguments -1 to int.MaxValue; any use of that
        /// range lives in Int32ConfigProperty, because the getter and setter here pass values
        /// through unchanged.
        /// </summary>
        static Int32ConfigProperty _mainWorkerThreadTimeout = new Int32ConfigProperty(300000, -1, int.MaxValue);

        /// <summary>
        /// Disables internal Active Directory Structure Updating
        /// where this service is expected to do periodic AD scans.
        /// 
        /// Default=False
        /// </summary>
        public static bool DisableInternalActiveDirectoryStructureUpdate
        {
            get
            {
                // The stored key is "DisableInternalADStructureUpdate", shorter than the property
                // name, so a search of the store by the property name will not find it; the
                // getter, setter and SetDefaults all use the short key.
                if (!_disableInternalActiveDirectoryStructureUpdate.HasValue)
                    _disableInternalActiveDirectoryStructureUpdate.Value =
                        SystemSettings.GetBoolean("Worker", "DisableInternalADStructureUpdate", _disableInternalActiveDirectoryStructureUpdate.DefaultValue);

                return _disableInternalActiveDirectoryStructureUpdate.Value;
            }
            set
            {
                _disableInternalActiveDirectoryStructureUpdate.Value = value;

                // write
                SystemSettings.SetValue("Worker", "DisableInternalADStructureUpdate", _disableInternalActiveDirectoryStructureUpdate.Value);
            }
        }
        static BooleanConfigProperty _disableInternalActiveDirectoryStructureUpdate = new BooleanConfigProperty(false);

        /// <summary>
        /// Scheduler task check frequency, seconds
        /// Default=10 seconds
        /// </summary>
        public static int SchedulerTaskCheckFrequencySeconds
        {
            get
            {
                if (!_schedulerTaskCheckFrequencySeconds.HasValue)
                    _schedulerTaskCheckFrequencySeconds.Value =
                        SystemSettings.GetInt32("Worker", "SchedulerTaskCheckFrequencySeconds", _schedulerTaskCheckFrequencySeconds.DefaultValue);

                return _schedulerTaskCheckFrequencySeconds.Value;
            }
            set
            {
                _schedulerTaskCheckFrequencySeconds.Value = value;

                // write
                SystemSettings.SetValue("Worker", "SchedulerTaskCheckFrequencySeconds", _schedulerTaskCheckFrequencySeconds.Value);
            }
        }
        static Int32ConfigProperty _schedulerTaskCheckFrequencySeconds = new Int32ConfigProperty(10, 1, int.MaxValue);



        /// <summary>
        /// Report emailer multiple entry point control
        /// </summary>
        public static string ReportEmailerEntryPoint
        {
            // Read with GetString and defaulting to an empty string; unlike the other
            // report-emailer settings, it is not consulted by IsReportEmailerJobPending.
            get
            {
                if (!_reportEmailerEntryPoint.HasValue)
                    _reportEmailerEntryPoint.Value =
                        SystemSettings.GetString("Worker", "ReportEmailerEntryPoint", _reportEmailerEntryPoint.DefaultValue);

                return _reportEmailerEntryPoint.Value;
            }
            set
            {
                _reportEmailerEntryPoint.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailerEntryPoint", _reportEmailerEntryPoint.Value);
            }
        }
        static StringConfigProperty _reportEmailerEntryPoint = new StringConfigProperty("");




        /// <summary>
        /// Report emailer last check
        /// Default=MinValue
        /// </summary>
        public static DateTime ReportEmailerLastCheck
        {
            // The default DateTime.MinValue means no run has been recorded. The first
            // IsReportEmailerJobPending call whose other conditions pass therefore reports
            // pending, since MinValue plus, say, 60 minutes is still earlier than any current
            // time.
            get
            {
                if (!_reportEmailerLastCheck.HasValue)
                    _reportEmailerLastCheck.Value =
                        SystemSettings.GetDateTime("Worker", "ReportEmailerLastCheck", _reportEmailerLastCheck.DefaultValue);

                return _reportEmailerLastCheck.Value;
            }
            // MarkReportEmailAsRun assigns DateTime.UtcNow here and IsReportEmailerJobPending
            // compares against DateTime.UtcNow, so a value set from local time would shift the
            // schedule by the local UTC offset.
            set
            {
                _reportEmailerLastCheck.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailerLastCheck", _reportEmailerLastCheck.Value);
            }
        }
        static DateTimeConfigProperty _reportEmailerLastCheck = new DateTimeConfigProperty(DateTime.MinValue);

        /// <summary>
        /// Report emailer check frequency (mins)
        /// Default=0 minutes
        /// </summary>
        public static int ReportEmailerCheckFrequencyMins
        {
            get
            {
                if (!_reportEmailerCheckFrequencyMins.HasValue)
                    _reportEmailerCheckFrequencyMins.Value =
                        SystemSettings.GetInt32("Worker", "ReportEmailerCheckFrequencyMins", _reportEmailerCheckFrequencyMins.DefaultValue);

                return _reportEmailerCheckFrequencyMins.Value;
            }
            set
            {
                _reportEmailerCheckFrequencyMins.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailerCheckFrequencyMins", _reportEmailerCheckFrequencyMins.Value);
            }
        }
        /// <summary>
        /// Default 0 with range arguments 0 to 50000. IsReportEmailerJobPending returns false for
        /// any frequency under 10, so the default leaves the report emailer off. The top argument
        /// of 50000 minutes is about 34.7 days.
        /// </summary>
        static Int32ConfigProperty _reportEmailerCheckFrequencyMins = new Int32ConfigProperty(0, 0, 50000);

        /// <summary>
        /// Report emailer - destination email(s)
        /// Default=""
        /// </summary>
        public static string ReportEmailerToAddresses
        {
            // Text that is empty or only whitespace makes IsReportEmailerJobPending return false;
            // this class does not parse or check the address list.
            get
            {
                if (!_reportEmailerToAddresses.HasValue)
                    _reportEmailerToAddresses.Value =
                        SystemSettings.GetString("Worker", "ReportEmailerToAddresses", _reportEmailerToAddresses.DefaultValue);

                return _reportEmailerToAddresses.Value;
            }
            set
            {
                _reportEmailerToAddresses.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailerToAddresses", _reportEmailerToAddresses.Value);
            }
        }
        static StringConfigProperty _reportEmailerToAddresses = new StringConfigProperty("");

        /// <summary>
        /// Reports to generator in report emailer
        /// Default=All
        /// </summary>
        public static ReportEmailerReportSelect ReportEmailReports
        {
            // Read and written through the generic GetEnum and SetValue overloads. Flags combine,
            // so ComputersWithExpiredPassword | Justifications is stored as 0x01 | 0x04 = 5.
            get
            {
                if (!_reportEmailReports.HasValue)
                    _reportEmailReports.Value =
                        SystemSettings.GetEnum<ReportEmailerReportSelect>("Worker", "ReportEmailReports", _reportEmailReports.DefaultValue);

                return _reportEmailReports.Value;
            }
            set
            {
                _reportEmailReports.Value = value;

                // write
                SystemSettings.SetValue<ReportEmailerReportSelect>("Worker", "ReportEmailReports", _reportEmailReports.Value);
            }
        }
        /// <summary>
        /// The default All is 0x01 | 0x02 | 0x04 | 0x08 = 15, so a fresh setting selects all four
        /// reports.
        /// </summary>
        static EnumConfigProperty<ReportEmailerReportSelect> _reportEmailReports = new EnumConfigProperty<ReportEmailerReportSelect>(ReportEmailerReportSelect.All);

        /// <summary>
        /// Maximum number of each type of result in report even in an email
        /// Default=100
        /// </summary>
        public static int ReportEmailMaxResults
        {
            get
            {
                if (!_reportEmailMaxResults.HasValue)
                    _reportEmailMaxResults.Value =
                        SystemSettings.GetInt32("Worker", "ReportEmailMaxResults", _reportEmailMaxResults.DefaultValue);

                return _reportEmailMaxResults.Value;
            }
            set
            {
                _reportEmailMaxResults.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailMaxResults", _reportEmailMaxResults.Value);
            }
        }
        /// <summary>
        /// Default 100 with range arguments 1 to 50000; the limit applies per result type, not to
        /// the email as a whole.
        /// </summary>
        static Int32ConfigProperty _reportEmailMaxResults = new Int32ConfigProperty(100, 1, 50000);

        /// <summary>
        /// Minimum proximity in minutes that a second request must be of the first. 
        /// This search parameter only applies to justification requests and is 
        /// intended to reduce the number of irrelevant results displayed. Values are in minutes.
        /// Default=90 minutes
        /// </summary>
        public static int ReportEmailMinProximityMins
        {
            get
            {
                if (!_reportEmailMinProximityMins.HasValue)
                    _reportEmailMinProximityMins.Value =
                        SystemSettings.GetInt32("Worker", "ReportEmailMinProximityMins", _reportEmailMinProximityMins.DefaultValue);

                return _reportEmailMinProximityMins.Value;
            }
            set
            {
                _reportEmailMinProximityMins.Value = value;

                // write
                SystemSettings.SetValue("Worker", "ReportEmailMinProximityMins", _reportEmailMinProximityMins.Value);
            }
        }
        /// <summary>
        /// The upper range argument 24 * 60 = 1440 minutes is one day, and the default is 90
        /// minutes.
        /// </summary>
        static Int32ConfigProperty _reportEmailMinProximityMins = new Int32ConfigProperty(90, 0, (int)(24 * 60));


        /// <summary>
        /// Reset all defaults
        /// </summary>
        public static void SetDefaults()
        {
            // Each of the twelve stored keys receives its field's default here. The cached static
            // fields are not touched, so a value already loaded in this process is still returned
            // by its getter after this runs.
            SystemSettings.SetDefault("Worker",
                "MainWorkerThreadTimeout",
                _mainWorkerThreadTimeout.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "DisableInternalADStructureUpdate",
                _disableInternalActiveDirectoryStructureUpdate.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "EnableLegacyWorkerSystem",
                _enableLegacyWorkerSystem.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "SchedulerTaskCheckFrequencySeconds",
                _schedulerTaskCheckFrequencySeconds.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailerLastCheck",
                _reportEmailerLastCheck.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailerCheckFrequencyMins",
                _reportEmailerCheckFrequencyMins.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailerToAddresses",
                _reportEmailerToAddresses.DefaultValue);

            // The generic overload passes the enum default (All) typed as
            // ReportEmailerReportSelect, matching how the property reads and writes it.
            SystemSettings.SetDefault<ReportEmailerReportSelect>("Worker",
                "ReportEmailReports",
                _reportEmailReports.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailMaxResults",
                _reportEmailMaxResults.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailMinProximityMins",
                _reportEmailMinProximityMins.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "ReportEmailerEntryPoint",
                _reportEmailerEntryPoint.DefaultValue);

            SystemSettings.SetDefault("Worker",
                "EnableWorkerLogging",
                _enableWorkerLogging.DefaultValue);
        }


        /// <summary>
        /// Only global config upgrades
        /// </summary>
        public static void ApplyUpdates(int newVersion)
        {

        }

        /// <summary>
        /// Return if report email is pending (and is enabled))
        /// </summary>
        /// <returns></returns>
        public static bool IsReportEmailerJobPending()
        {
            // A frequency below 10 minutes, including the default 0, disables the job outright, so
            // values 1 to 9 behave like 0 rather than scheduling frequent emails.
            if (Worker.ReportEmailerCheckFrequencyMins < 10)
                return false;

            if (String.IsNullOrWhiteSpace(Worker.ReportEmailerToAddresses))
                return false;

            // Only None fails this test; any other value, even a single flag or an alias of one,
            // passes.
            if (Worker.ReportEmailReports == ReportEmailerReportSelect.None)
                return false;

            // Email.EmailIsEnabled is consulted only after all three worker settings pass, and
            // each earlier failure returns false without looking further.
            if (!Email.EmailIsEnabled())
                return false;

            // The job is pending only when the last run plus the frequency lies strictly before
            // now. For example, with a frequency of 60 and a last run at 09:00 UTC, 10:00 is
            // before 10:01, so the method returns true; at exactly 10:00 it returns false, and a
            // later check is needed.
            if (Worker.ReportEmailerLastCheck + new TimeSpan(0, Worker.ReportEmailerCheckFrequencyMins, 0) < DateTime.UtcNow)
                return true;

            return false;
        }

        /// <summary>
        /// Mark report email job as run
        /// </summary>
        public static void MarkReportEmailAsRun()
        {
            // Records the run time in UTC. If a caller marks the run only after the reports are
            // sent, a send that throws leaves the job pending for the next check.
            Worker.ReportEmailerLastCheck = DateTime.UtcNow;
        }
    }
}
