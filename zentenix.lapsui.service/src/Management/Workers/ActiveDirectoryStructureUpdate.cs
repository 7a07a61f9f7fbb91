/*
 * Keeps a stored copy of the Active Directory container tree up to date. Each run scans the domain
 * structure and passes the result to the database update, and a successful write records the time
 * in configuration. The schedule comes from configuration: either the next 23:00 or a fixed number
 * of seconds after the last update. Initialise works out the first time. FirstRun brings that
 * forward to the start-up delay when an update is pending and marks the run as forced.
 * PreTaskRunChecks moves the time into the past when a pending update is seen and no run is
 * forced. A forced run also ignores the setting that disables the internal update.
 */
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class ActiveDirectoryStructureUpdate : ManagementWorkerTask
    {
        #region Metadata
        public override string Name { get { return "Active Directory Structure Update"; } }
        public override string Key { get { return "ActiveDirectoryStructureUpdate"; } }
        #endregion
        #region CTORs
        public ActiveDirectoryStructureUpdate() : base()
        {
            // Runs every ten minutes by default, with a one minute start-up delay. FirstRun reuses
            // StartupDelayMins to place a pending update one minute after start-up.
            ExecuteFrequencyMins = 10;
            StartupDelayMins = 1;
        }
        #endregion
        #region Initialisation
        public override void Initialise()
        {
            base.Initialise();
            DateTime lastUpdate = configuration.ActiveDirectory.LastUpdate;
            // MinValue means no update has been recorded yet.
            if(lastUpdate == DateTime.MinValue)
            {
                lastUpdate = DateTime.Now; //Basically we don't care about a last update value here, so use DateTime.Now to calculate a new next update time.
            }
            if(configuration.ActiveDirectory.OnlyUpdateOvernight)
            {
                // Builds 23:00 on today's date. For example, at 22:30 the update is set for 23:00
                // today, while at 23:15 that time has already passed and the next line moves it to
                // 23:00 tomorrow.
                NextUpdate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 0, 0);
                if(NextUpdate < DateTime.Now) { NextUpdate = NextUpdate.AddDays(1); } //Setup to generate at 23:00 either today or tomorrow
            }
            else
            {
                // For example, a last update at 10:00 with a frequency of 3600 seconds gives
                // 11:00. If that time has already passed, NextUpdate is left in the past here.
                NextUpdate = lastUpdate.AddSeconds(configuration.ActiveDirectory.UpdateFrequencyInSeconds);
            }
            WorkerLog("Next Active Directory update scheduled for {0}.", LogCat.General, ConfigHelpers.ToFormattedDateTime(NextUpdate, true));
        }
        public override void FirstRun()
        {
            if (configuration.ActiveDirectory.IsActiveDirectoryUpdatePending(true))
            {
                WorkerLog("An Active Directory update is pending on initialisation.", LogCat.General);
                // Replaces the time computed in Initialise. Setting NextRunIsForced also lets
                // RunWorkerTask go ahead even when the internal update is disabled.
                NextUpdate = DateTime.Now.AddMinutes(StartupDelayMins);
                NextRunIsForced = true;
            }
        }
        #endregion
        #region Running
        protected override void PreTaskRunChecks()
        {
            base.PreTaskRunChecks();
            // Moving NextUpdate to five minutes before now makes the worker due straight away once
            // an update is pending. This is skipped while a forced run is set, so the start-up
            // delay chosen by FirstRun is not overridden.
            if(!NextRunIsForced && configuration.ActiveDirectory.IsActiveDirectoryUpdatePending(false)) { NextUpdate = DateTime.Now.AddMinutes(-5); }
        }
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            // An ordinary run stops here when the internal structure update is disabled. A forced
            // run still goes ahead.
            if(!NextRunIsForced && configuration.Worker.DisableInternalActiveDirectoryStructureUpdate) { return; }
            WorkerLog("Refreshing Active Directory structure...", LogCat.TaskStarting);
            activedirectory.Containers.DomainContainer domain = null;
            try
            {
                // The token is passed into the scan. A stop is caught separately from other
                // exceptions, so it is logged as a note and not written as an exception.
                domain = activedirectory.Containers.DomainContainer.GetActiveDirectoryStructure(configuration.ActiveDirectory.DomainComputerQueryConfig(true), cancellationToken);
            }
            catch(OperationCanceledException)
            {
                WorkerLog("The Active Directory structure scan was stopped before it could be completed.", LogCat.TaskStarting);
                return;
            }
            catch(Exception exc)
            {
                Log.WriteException("An exception occurred when scanning Active Directory.", exc);
                return;
            }
            // A missing root, an unnamed root or a root without a GUID each stops the run before
            // anything is written to the database.
            if(domain == null)
            {
                WorkerLog("Failed to get root Active Directory object.", LogCat.TaskError);
                return;
            }
            else if(string.IsNullOrWhiteSpace(domain.Name))
            {
                WorkerLog("Root container is unnamed.", LogCat.TaskError);
                return;
            }
            else if(string.IsNullOrWhiteSpace(domain.GUID))
            {
                WorkerLog("Failed to read root container GUID.", LogCat.TaskError);
                return;
            }
            // LastUpdate only advances when the database write succeeds, so a failed write keeps
            // the previous time.
            if (db.LAPSDB.ActiveDirectory.ADContainerUpdateNT.UpdateStructure(domain, cancellationToken))
            {
                configuration.ActiveDirectory.LastUpdate = DateTime.Now;
            }
            else
            {
                WorkerLog("Failed to update the database with new Active Directory structure information.", LogCat.TaskWarning);
            }
            WorkerLog("Finished refresh Active Directory structure.", LogCat.TaskStarting);
        }
        /// <summary>
        /// Runs after the base call and overwrites NextUpdate. The interval counts from the current
        /// time, not from LastUpdate as in Initialise.
        /// </summary>
        protected override void SetNextUpdate()
        {
            base.SetNextUpdate();
            if(configuration.ActiveDirectory.OnlyUpdateOvernight)
            {
                NextUpdate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 23, 0, 0);
                if(NextUpdate < DateTime.Now) { NextUpdate = NextUpdate.AddDays(1); }
            }
            else
            {
                NextUpdate = DateTime.Now.AddSeconds(configuration.ActiveDirectory.UpdateFrequencyInSeconds);
            }
            WorkerLog("Next Active Directory update will occur on {0} at {1}.", LogCat.TaskStarting, ConfigHelpers.ToFormattedDate(NextUpdate), ConfigHelpers.ToFormattedTime(NextUpdate));
        }
        #endregion
    }
}
