/*
 * Worker that refreshes the current licence when it is a Licence4, with its next run taken from
 * the licence's own dates rather than a fixed interval. GetNextLicenceUpdate picks the next
 * validation date, or seven days before expiry, and caps future dates at six months ahead.
 * Initialise and SetNextUpdate both apply that date after the base logic has run. RunWorkerTask
 * passes the licence's customer reference, install key and creation date to LicenceRefresh and
 * logs whether the refresh succeeded.
 */
using System;
using System.Threading;
using zentenix.lapsui.service.Config.Licencing;
using zentenix.log;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// Refreshes licence information.
    /// </summary>
    internal class LicenceRefreshMonitor : ManagementWorkerTask
    {
        private bool updateCheckEnabled = false;

        public override string Name => "Licence Refresh Monitor";

        public override string Key => "LicenceRefreshMonitor";

        public LicenceRefreshMonitor()
        {
            ExecuteFrequencyMins = 120; // 120 minutes
            StartupDelayMins = 120; // 120 mins
        }

        private DateTime GetNextLicenceUpdate()
        {
            // MaxValue means the worker never becomes due; it is returned when there is no licence
            // or the licence is not a Licence4.
            DateTime next = DateTime.MaxValue;

            if (LicenceBase.CurrentLicence == null) return next;
            // v3 licence information is not refreshed.
            if (LicenceBase.CurrentLicence is Licence3) return next;
            if (LicenceBase.CurrentLicence is not Licence4 licence4) return next;

            if (licence4.NextValidation.HasValue)
            {
                WorkerLog("Next licence validation date: " + licence4.NextValidation.Value.ToString(), LogCat.Debug);
                next = licence4.NextValidation.Value;
            }
            else
            {
                if (licence4.Expiry.HasValue)
                {
                    // For example, an expiry 30 days away gives a next update 23 days away.
                    next = licence4.Expiry.Value.AddDays(-7);
                    WorkerLog("Next licence update date: " + next.ToString(), LogCat.Debug);
                }
                else
                {
                    // MinValue makes the worker due immediately when the licence has neither a
                    // validation date nor an expiry.
                    next = DateTime.MinValue;
                }
            }

            // Past dates, including MinValue, pass through unchanged, so the worker runs at once.
            // A future date more than six months away, such as a validation a year ahead, is cut
            // to six months from now.
            if (next > DateTime.UtcNow)
            {
                // Set upper bound of worker sched
                if (DateTime.UtcNow.AddMonths(6) < next)
                    next = DateTime.UtcNow.AddMonths(6);
            }

            return next;
        }

        public override void Initialise()
        {
            base.Initialise();
            // Replaces whatever LoadSettingsFromDatabase set, so the saved schedule does not
            // decide this worker's next run.
            NextUpdate = GetNextLicenceUpdate();
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Running licence information refresh...", LogCat.Notice);
            try
            {
                if (LicenceBase.CurrentLicence == null)
                {
                    WorkerLog($"No licence information to refresh", LogCat.Notice);
                    return;
                }

                if (LicenceBase.CurrentLicence is Licence3)
                {
                    WorkerLog($"v3 licence information is not refreshed automatically.", LogCat.Notice);
                    return;
                }

                if (LicenceBase.CurrentLicence is not Licence4 licence4)
                {
                    WorkerLog($"Unknown licence type: {LicenceBase.CurrentLicence.GetType().FullName}", LogCat.Warning);
                    return;
                }

                LicenceRefresh refresher = new LicenceRefresh();
                // Either result is only logged. After any outcome, including an exception caught
                // below, SetNextUpdate recomputes the next run from the licence dates.
                if (refresher.RefreshLicence(licence4.CustomerReference, licence4.InstallKey, licence4.Created))
                {
                    WorkerLog("Licence Refreshed.", LogCat.Debug);
                }
                else
                {
                    WorkerLog("Licence Refresh Failed.", LogCat.Warning);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception during licence refresh.", ex);
            }
        }

        protected override void SetNextUpdate()
        {
            base.SetNextUpdate();

            // Recomputed after every run, so new dates on a refreshed licence set the next run.
            NextUpdate = GetNextLicenceUpdate();
        }
    }
}
