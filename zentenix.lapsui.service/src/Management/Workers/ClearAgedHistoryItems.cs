/*
 * Once a day, removes history log entries older than the configured maximum age in days and logs
 * how many were removed. The worker runs every 1440 minutes, waits 60 minutes after start-up, and
 * asks for a start time of 03:00.
 */
using zentenix.lapsui;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.service.Management;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class ClearAgedHistoryItems : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Clear Aged History Items"; } }
        public override string Key { get { return "ClearAgedHistoryItems"; } }
        #endregion
        #region CTORs
        public ClearAgedHistoryItems() : base()
        {
            ExecuteFrequencyMins = 1440; //One day.
            StartupDelayMins = 60; //Delay execution since the database upgrade process may be run en-route to initialisation.
            // Desired start time of 03:00.
            DesiredStartTime = new TimeSpan(3, 0, 0);
        }
        #endregion
        #region Tasks
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Clearing aged history entries (more than {0} days old)...", LogCat.TaskStarting, configuration.LogSettings.HistoryFileMaxAgeDays);
            try
            {
                // Returns the number of entries removed. For example, with a maximum age of 90 the
                // log reports entries more than 90 days old being cleared.
                long removed = zentenix.lapsui.db.LAPSDB.History.HistoryLog.RemoveAgedEntries(configuration.LogSettings.HistoryFileMaxAgeDays);
                if(removed == 0)
                {
                    WorkerLog("Clearing aged history entries completed. No entries removed.", LogCat.TaskStarting);
                }
                else
                {
                    WorkerLog("Clearing aged history entries completed. {0} entries were removed:", LogCat.TaskStarting, removed);
                }
            }
            catch(Exception exc)
            {
                // An exception is logged and the run ends. Nothing is retried within this run.
                Log.WriteException("Exception clearing aged history entries.", exc);
            }
        }
        #endregion
    }
}
