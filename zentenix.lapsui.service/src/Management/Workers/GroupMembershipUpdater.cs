/*
 * Worker that refreshes Active Directory group memberships in the database through
 * DBGroupMembershipUpdater. It passes a group query config, the run's cancellation token and the
 * configured maximum parallelism. SetNextUpdate is overridden so the interval comes from the
 * Active Directory group update frequency in seconds instead of ExecuteFrequencyMins.
 */
using zentenix.activedirectory;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.Management.Users;
using zentenix.log;
using System;
using System.Threading;

namespace zentenix.lapsui.service.Management.Workers
{
    internal class GroupMembershipUpdater : ManagementWorkerTask
    {
        public override string Name => "Group Membership Updater";

        public override string Key => "GroupMembershipUpdater";

        public GroupMembershipUpdater() : base()
        {
            // ExecuteFrequencyMins must stay positive, because the base PreTaskRunChecks throws on
            // zero or less, even though SetNextUpdate replaces the interval.
            ExecuteFrequencyMins = 60; // Each 1 hour
            StartupDelayMins = 2;       // Two minutes
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Refreshing Active Directory Group Members...", LogCat.Notice);

            DomainQueryConfig? config = null;
            try
            {
                config = ActiveDirectory.DomainGroupQueryConfig(true);
                var updater = new DBGroupMembershipUpdater();
                updater.UpdateGroupMembershipsFromActiveDirectory(config, cancellationToken, ActiveDirectory.GroupUpdateMaxParallelism);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in Group Membership Updated.", ex);
            }
            finally
            {
                if (config != null)
                    config = null;  // Break DC affinity by dereferencing config object.
            }

            // Logged even after an exception, because the catch above does not return.
            WorkerLog("Finished Refreshing Active Directory Group Members.", LogCat.Notice);
        }

        protected override void SetNextUpdate()
        {
            // The NextUpdate set by the base call is overwritten next. For example, a frequency of
            // 900 seconds schedules the next run 15 minutes from now.
            base.SetNextUpdate();

            NextUpdate = DateTime.Now.AddSeconds(ActiveDirectory.GroupUpdateFrequencyInSeconds);
            WorkerLog("Next Group Membership update will occur on {0} at {1}.", LogCat.Notice, ConfigHelpers.ToFormattedDate(NextUpdate), ConfigHelpers.ToFormattedTime(NextUpdate));
        }
    }
}
