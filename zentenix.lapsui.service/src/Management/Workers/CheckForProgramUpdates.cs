/*
 * Checks for newer program versions on a schedule measured in days, and stores the result in the
 * ProgramUpdate settings: available flag, download URL, release notes, last seen version and last
 * check time. Initialise reads ProgramUpdate.Enabled and either parks the worker at
 * DateTime.MaxValue with the Disabled flag set, or schedules it from the last check plus the
 * frequency. PreTaskRunChecks reacts when the enabled state changes between runs. Admins are only
 * flagged for a patch notification when the latest version differs from the one recorded at the
 * previous check.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Settings;
using zentenix.lapsui.service.Management;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class CheckForProgramUpdates : ManagementWorkerTask
    {
        /// <summary>
        /// Remembers the enabled state seen last, so PreTaskRunChecks can detect a change.
        /// </summary>
        private bool updateCheckEnabled;
        #region Metadata
        public override string Name { get { return "Check For Program Updates"; } }
        public override string Key { get { return "CheckForProgramUpdates"; } }
        #endregion
        #region CTORs
        public CheckForProgramUpdates() : base()
        {
            ExecuteFrequencyMins = 10;
            StartupDelayMins = 15;
        }
        #endregion
        #region Initialisation
        public override void Initialise()
        {
            base.Initialise();
            if(!ProgramUpdate.Enabled())
            {
                NextUpdate = DateTime.MaxValue;
                // Settings holds bit flags: |= adds Disabled here, and &= ~ clears it in the else
                // branch.
                Settings |= WorkerScheduling.WorkerSettingsValue.Disabled;
                updateCheckEnabled = false;
                WorkerLog("Application update check is disabled.", LogCat.Internal);
            }
            else
            {
                // For example, a last check on the 1st with a frequency of 7 days gives the 8th.
                NextUpdate = ProgramUpdate.LastUpdate.AddDays(ProgramUpdate.UpdateCheckFrequencyDays);
                Settings &= ~WorkerScheduling.WorkerSettingsValue.Disabled;
                updateCheckEnabled = true;
                WorkerLog("Application update check is enabled.", LogCat.Internal);
            }
        }
        #endregion
        #region Running
        protected override void PreTaskRunChecks()
        {
            base.PreTaskRunChecks();
            // Acts only when the enabled state has changed. It then decides by the frequency being
            // zero or less, and it changes only NextUpdate and the cached flag, leaving the
            // Disabled bit in Settings as Initialise set it.
            if(updateCheckEnabled != ProgramUpdate.Enabled())
            {
                if(ProgramUpdate.UpdateCheckFrequencyDays <= 0)
                {
                    NextUpdate = DateTime.MaxValue;
                    updateCheckEnabled = false;
                    WorkerLog("Application update check is now disabled.", LogCat.Internal);
                }
                else
                {
                    NextUpdate = ProgramUpdate.LastUpdate.AddDays(ProgramUpdate.UpdateCheckFrequencyDays);
                    updateCheckEnabled=true;
                    WorkerLog("Application update check is now enabled.", LogCat.Internal);
                }
            }
        }
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Checking for software updates...", LogCat.TaskStarting);
            try
            {
                string latestVersion = null;
                string downloadURL = null;
                bool isPatch = false;
                bool patchIsCritical = false;
                // All four out values are filled by IsUpdateAvailable.
                if(UpdateChecker.IsUpdateAvailable(out latestVersion, out downloadURL, out isPatch, out patchIsCritical))
                {
                    //An update exists
                    ProgramUpdate.UpdateAvailable = true;
                    ProgramUpdate.UpdateURL = downloadURL;
                    ProgramUpdate.UpdateReleaseNotes = UpdateChecker.GetReleaseNotes();
                    //Inform admins in web application that update is available to download
                    if (ProgramUpdate.LastUpdateCheckVersion != latestVersion)
                    {
                        //If last update check wasn't conducted, then an update was inevitably already pending before the last update check.
                        //This avoids sending email notifications that an update is available over and over if on each update check the program version is still not updated.
                        User.SetPatchNotificationPending(isPatch, patchIsCritical);
                    }
                    //Record last update version for a comparison next time updates are checked.
                    ProgramUpdate.LastUpdateCheckVersion = latestVersion;
                    WorkerLog("Update version {0} is available for download.", LogCat.TaskStarting, latestVersion);
                }
                else
                {
                    //No update exists (or failed to reach update servers...)
                    ProgramUpdate.UpdateAvailable = false;
                    // Stores whatever version IsUpdateAvailable returned, so the next time an
                    // update appears its version differs and a notification is raised.
                    ProgramUpdate.UpdateURL = null;
                    ProgramUpdate.LastUpdateCheckVersion = latestVersion;
                    ProgramUpdate.UpdateReleaseNotes = null;
                    WorkerLog("No updates are available.", LogCat.TaskStarting);
                }
                // Only reached when no exception was thrown, so a failed check leaves the previous
                // time.
                ProgramUpdate.LastUpdate = DateTime.Now;
            }
            catch(Exception exc)
            {
                Log.WriteException("Exception checking for program updates.", exc);
            }
        }
        protected override void SetNextUpdate()
        {
            base.SetNextUpdate();
            // Counts from the current time. For example, a frequency of 7 schedules the next check
            // one week from now, and a frequency of 0 gives the current time.
            NextUpdate = DateTime.Now.AddDays(ProgramUpdate.UpdateCheckFrequencyDays);
        }
        #endregion
    }
}
