/*
 * Hourly worker that runs the domain controller health check only while the Active Directory
 * setting is AlwaysOn. Initialise reads that setting and sets or clears the Disabled bit in the
 * worker's scheduling Settings. PreTaskRunChecks reads the setting again before every run, so a
 * change takes effect without reinitialising. RunWorkerTask returns early while the flag is false
 * and otherwise hands the check to DomainControllerCache, with a domain computer query config and
 * the run's cancellation token.
 */
using zentenix.activedirectory;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.Management.Users;
using zentenix.lapsui.db.LAPSDB;
using zentenix.log;
using System;
using System.Threading;
using Db = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class DomainControllerHealthMonitor : ManagementWorkerTask
    {
        /// <summary>
        /// Cached copy of the setting, false until Initialise or PreTaskRunChecks reads it.
        /// </summary>
        private bool dcHealthMonitorEnabled = false;

        public override string Name => "Domain Controller Health Monitor";

        public override string Key => "DomainControllerHealthMonitor";

        public DomainControllerHealthMonitor()
        {
            ExecuteFrequencyMins = 60; // 60 minutes
            StartupDelayMins = 10; // 10 mins
        }

        public override void Initialise()
        {
            base.Initialise();

            // Any status other than AlwaysOn sets the Disabled bit; only AlwaysOn clears it.
            if (ActiveDirectory.EnableDCHealthCheck == ActiveDirectory.DCHealthCheckStatus.AlwaysOn)
            {
                dcHealthMonitorEnabled = true;
                // Clear setting
                Settings = Settings & ~Db.Settings.WorkerScheduling.WorkerSettingsValue.Disabled;
            }
            else
            {
                dcHealthMonitorEnabled = false;
                // Set flag
                Settings = Settings | Db.Settings.WorkerScheduling.WorkerSettingsValue.Disabled;
            }
        }

        protected override void PreTaskRunChecks()
        {
            // The base check runs first and throws when the execution frequency is zero or
            // negative. Only the flag is refreshed here, and Settings keeps the value Initialise
            // gave it.
            base.PreTaskRunChecks();
            // Check if setting has changed...
            dcHealthMonitorEnabled = ActiveDirectory.EnableDCHealthCheck == ActiveDirectory.DCHealthCheckStatus.AlwaysOn;
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            // Returning early still counts as a run: RunTask calls SetNextUpdate afterwards, so
            // the schedule advances one period.
            if (dcHealthMonitorEnabled == false)
                return;
            WorkerLog("Running Domain Controller Health Monitor...", LogCat.Notice);
            try
            {
                DomainControllerCache.RunDCHealthCheck(ActiveDirectory.DomainComputerQueryConfig(true), cancellationToken);

                WorkerLog("Finished Domain Controller Health Monitor.", LogCat.Notice);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in Domain Controller Health Monitor.", ex);
            }
        }
    }
}
