/*
 * Scheduled worker that asks the database layer to reclaim unused space. By default it runs every
 * seven days, starting an hour after service startup. The base RunTask calls RunWorkerTask when
 * the worker is due and then sets the next run. A failure is logged rather than rethrown, so the
 * schedule still moves on.
 */
using zentenix.lapsui.db.common;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// Recovers unused space and releases it back to disk, and performs defragmentation tasks for the database tables.
    /// </summary>
    internal class DatabaseVacuum : ManagementWorkerTask
    {
        public override string Name => "Database Vacuum";

        public override string Key => "DatabaseVacuum";

        public DatabaseVacuum()
        {
            // These are only defaults: SaveDefaults stores them, and LoadSettingsFromDatabase
            // overwrites them with any saved scheduling record for this Key.
            ExecuteFrequencyMins = 10080; // Seven days
            StartupDelayMins = 60; // 1 hours
        }

        public override void Initialise()
        {
            base.Initialise();
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Reducing database unused space...", LogCat.Notice);
            try
            {
                DatabaseHelpers.Vacuum();
                WorkerLog("Finished reducing database unused space.", LogCat.Notice);
            }
            catch (Exception ex)
            {
                // Uses Log directly instead of WorkerLog, so the exception skips the worker
                // logging filter.
                Log.WriteException("Exception cleaning database.", ex);
            }
        }
    }
}
