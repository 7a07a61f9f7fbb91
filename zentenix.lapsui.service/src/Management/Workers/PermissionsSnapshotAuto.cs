/*
 * Takes a scheduled permissions snapshot and then deletes automatic snapshots older than a
 * configured age. One configuration flag gates both steps. Each step has its own exception
 * handler, so a failed or throwing snapshot still lets the cleanup run.
 */
using System;
using System.Threading;
using zentenix.log;

using ConfigAD = zentenix.lapsui.configuration.ActiveDirectory;
using LAPSUIDB = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
	internal class PermissionsSnapshotAuto : ManagementWorkerTask
	{
		public override string Name
		{
			get
			{
				return "Automatic Permissions Snapshot";
			}
		}
		public override string Key
		{
			get
			{
				return "PermissionsSnapshotAuto";
			}
		}

		public PermissionsSnapshotAuto() : base()
		{
			this.ExecuteFrequencyMins = 24 * 60;
			this.StartupDelayMins = 20;
			this.DesiredStartTime = new TimeSpan(23, 10, 00);
			this.DesiredStartTimeTolerance = 1;
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			WorkerLog("Initiating automatic permissions snapshot...", LogCat.Information);

			if (!ConfigAD.SnapshotContainersOvernight)
			{
				WorkerLog("Automatic permissions snapshot is disabled, skipping this process.", LogCat.Information);
				return;
			}

			// take the snapshot
			try
			{
				// The snapshot is stamped with local time from DateTime.Now and named from a
				// system language string. A false result is logged as a warning rather than
				// thrown.
				if (LAPSUIDB.Management.UserContainerSnapshot.CreateSnapshot(SystemLanguageString("permissionSnapshots_Name_Default"), DateTime.Now, true, ConfigAD.SnapshotContainerDisplayNames))
				{
					WorkerLog("Automatic permissions snapshot completed successfully.", LogCat.Information);
				}
				else
				{
					WorkerLog("Automatic permissions snapshot failed - this may occur if there are no permissions defined.", LogCat.Warning);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Exception during permissions snapshot.", ex);
			}

			// clean up old ones
			try
			{
				// A maximum age of zero or less skips cleanup. Otherwise the days become a
				// TimeSpan, for example 30 gives 30.00:00:00. Only a true result from the delete
				// is logged.
				if (ConfigAD.AutomaticSnapshotMaxAgeDays > 0 && LAPSUIDB.Management.UserContainerSnapshot.DeleteAutomaticSnapshots(new TimeSpan(ConfigAD.AutomaticSnapshotMaxAgeDays, 0, 0, 0)) == true)
				{
					WorkerLog("Cleaned up automatic snapshots older than {0} days.", LogCat.Information, ConfigAD.AutomaticSnapshotMaxAgeDays);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Exception during automatic permissions snapshot cleanup.", ex);
			}
		}
	}
}
