/*
 * Daily backup. System settings are backed up first, with a count logged when any were saved, and
 * then the database itself, with success or failure logged. The worker runs every 1440 minutes,
 * waits 60 minutes after start-up, and asks for a start time of 01:30 with a tolerance of 2.
 */
using zentenix.lapsui;
using zentenix.lapsui.db.common.Settings;
using zentenix.lapsui.service.Management;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class BackupDatabase : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Database Backup"; } }
        public override string Key { get { return "BackupDatabase"; } }
        #endregion
        #region CTORs
        public BackupDatabase() : base()
        {
            ExecuteFrequencyMins = 1440; //One day.
            StartupDelayMins = 60; //Delay execution since most of the other start-up actions are much more important.
            // Desired start time of 01:30.
            DesiredStartTime = new TimeSpan(1, 30, 0);
            DesiredStartTimeTolerance = 2;
        }
        #endregion
        #region Tasks
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Initiating daily database backup...", LogCat.TaskStarting);
            try
            {
                // The count is only logged when it is positive. Zero gives no message.
                long count = zentenix.lapsui.db.common.Settings.SystemSettings.Backup();
                if(count > 0)
                {
                    WorkerLog("Backed up {0} database system settings.", LogCat.TaskStarting, count);
                }
                // The database backup runs whatever the settings count was. Both steps share one
                // try, so an exception from the settings backup skips the database backup.
                if (zentenix.lapsui.db.common.DatabaseSettings.BackupDB())
                {
                    WorkerLog("Database backed up successfully.", LogCat.TaskStarting);
                }
                else
                {
                    WorkerLog("Database backup failed. Check the log file for more information.", LogCat.TaskError);
                }
            }
            catch(Exception exc)
            {
                Log.WriteException("Exception during database backup.", exc);
            }
        }
        #endregion
    }
}
