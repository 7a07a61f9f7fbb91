/*
 * Periodically looks for Active Directory containers changed since the last recorded check. It
 * asks ManagementWorker to refresh the container structure when a change was not already reported
 * by the previous scan. The first run only creates the empty list of previously seen GUIDs, and
 * each later run compares the changed GUIDs with that list.
 */
using zentenix.lapsui.db;
using zentenix.lapsui.configuration;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using zentenix.activedirectory.Containers;

namespace zentenix.lapsui.service.Management.Workers
{
    class ActiveDirectoryMonitor : ManagementWorkerTask
    {
        /// <summary>
        /// GUIDs that the previous scan reported as changed. It is null until the first run, which
        /// only creates an empty list and does not query.
        /// </summary>
        private IReadOnlyList<string> lastCheckGuidList = null;
        public override string Name
        {
            get
            {
                return "Active Directory Monitor";
            }
        }
        public override string Key
        {
            get
            {
                return "ActiveDirectoryMonitor";
            }
        }

        /// <summary>
        /// Start of the window passed to GetChangedOUs. It moves forward only when changes are
        /// found, so a quiet period keeps widening the window from the same start time.
        /// </summary>
        DateTime lastCheck = DateTime.UtcNow;

        public ActiveDirectoryMonitor() {
            ExecuteFrequencyMins = 30;
            StartupDelayMins = 5;
        }
        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Running Active Directory monitor task...", LogCat.System);
 
            try
            {
                if (lastCheckGuidList == null)
                {
                    lastCheckGuidList = new List<string>();
                } else
                {                    
                    var changedOUs = DomainContainer.GetChangedOUs(lastCheck, ActiveDirectory.DomainComputerQueryConfig(true));
                    if (changedOUs != null && changedOUs.Count > 0)
                    {
                        // Stays true only if every changed GUID was also in the previous scan; any
                        // new GUID sets it false and triggers the refresh. Trace: previous [A] and
                        // now [A, B] triggers because B is new; previous [A, B] and now [A] does
                        // not.
                        bool majorChange = true;
                        foreach (var changedOU in changedOUs)
                        {
                            WorkerLog("Container with GUID {0} has been modified since the last scan.", LogCat.System, changedOU);
                            if (!lastCheckGuidList.Contains(changedOU))
                            {
                                WorkerLog("This is a new change, an Active Directory structure refresh will be triggered.", LogCat.System);
                                majorChange = false;
                            } else
                            {
                                WorkerLog("This was noticed in the last scan as well, ignoring it during this cycle in case it is a replication artifact.", LogCat.System);
                            }
                        }
                        if (!majorChange)
                        {
                            ManagementWorker.TriggerADContainerRefresh();
                        }

                        // The list is replaced, not merged, so a GUID reported by consecutive
                        // scans is ignored after its first appearance.
                        lastCheckGuidList = changedOUs;
                        lastCheck = DateTime.UtcNow;
                    } else
                    {
                            WorkerLog("No Active Directory container changes have been detected.", LogCat.System);
                    }

                }


                WorkerLog("Completed Active Directory monitor task.", LogCat.System);
            }
            catch (Exception ex)
            {
                // On failure the window start is left unchanged, so the next run checks again from
                // the same time.
                Log.WriteException("Exception when checking for Active Directory changes.", ex);
            }
        }
    }
}
