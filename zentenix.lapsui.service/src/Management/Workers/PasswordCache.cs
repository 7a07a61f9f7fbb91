/*
 * Copies changed computer password data into the device cache table and removes aged entries. When
 * caching is enabled in configuration, a run queries computers changed since the stored last scan
 * time, or since DateTime.MinValue on a manual refresh. It then writes them either in batches or
 * one at a time, deletes aged rows, and stores the current UTC time as the new last scan time.
 */
using System;
using System.Diagnostics;
using System.Threading;

using zentenix.activedirectory.Computers;
using zentenix.log;

using ConfigAD = zentenix.lapsui.configuration.ActiveDirectory;

using LAPSUIDB = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
	internal class PasswordCache : ManagementWorkerTaskEquatable
	{
		public override string Name
		{
			get
			{
				return "Password Cache";
			}
		}
		public override string Key
		{
			get
			{
				return "PasswordCache";
			}
		}

		public bool ManualRefresh
		{
			get;
			set;
		}

		public PasswordCache() : base()
		{
			this.ExecuteFrequencyMins = 24 * 60;
			this.StartupDelayMins = 60;
			this.DesiredStartTime = new TimeSpan(22, 00, 00);
			this.DesiredStartTimeTolerance = 2;
		}

		/// <summary>
		/// Two PasswordCache tasks are equal when their ManualRefresh flags match, so a manual
		/// request and a scheduled request count as different tasks. Any other worker is compared
		/// by Name.
		/// </summary>
		public override bool Equals(IOnDemandWorker b)
		{
			if (b == null)
			{
				return false;
			}

			if (b is PasswordCache)
			{
				return ((PasswordCache)b).ManualRefresh == this.ManualRefresh;
			}

			return this.Name == b.Name;
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			// A value of zero or less disables caching. The return also skips the aged-entry
			// cleanup and leaves the last scan time unchanged.
			if (ConfigAD.CacheDevicePasswords <= 0)
			{
				WorkerLog("Password cache is disabled. Skipping task.", LogCat.Debug);
				return;
			}

			DateTime cacheDevicePasswordsLastScan;

			if (this.ManualRefresh)
			{
				WorkerLog("Running manual password cache task...", LogCat.Information);
				// DateTime.MinValue as the starting point makes the query reach back as far as
				// possible rather than only to the previous run.
				cacheDevicePasswordsLastScan = DateTime.MinValue;
			}
			else
			{
				WorkerLog("Running scheduled password cache task...", LogCat.Information);
				cacheDevicePasswordsLastScan = ConfigAD.CacheDevicePasswordsLastScan;
			}

			var changedComputers = DomainComputer.GetChangedComputersForCache(cacheDevicePasswordsLastScan, ConfigAD.DomainComputerQueryConfig(true));

			if (changedComputers == null || changedComputers.Count == 0)
			{
				WorkerLog("No changes found to record.", LogCat.Information);
			}
			else
			{
				WorkerLog($"Found {changedComputers.Count} modified computer objects. Caching their information...", LogCat.Information);
				Stopwatch sw = null;

				if (ConfigAD.MeasurePerformance)
				{
					sw = new Stopwatch();
					sw.Start();
				}

				// Above 200 changes, one InsertBatch call takes them in groups of 100, and a
				// single exception ends that whole call. At 200 or fewer, each computer is
				// inserted on its own, so one failure does not stop the rest.
				if (changedComputers.Count > 200)
				{
					// run in batches of 100 so we don't lock the table and deny clients attempting to retrieve passwords continuously
					try
					{
						LAPSUIDB.ActiveDirectory.DeviceCache.InsertBatch(changedComputers, 100);
					}
					catch (Exception ex)
					{
						zentenix.log.Log.WriteException("Exception batch caching computer information", ex);
					}
				}
				else
				{
					foreach (var computerData in changedComputers)
					{
						try
						{
							LAPSUIDB.ActiveDirectory.DeviceCache.Insert(computerData.GUID, computerData.Expiry, computerData.Password, computerData.Hostname, computerData.ContainerDistinguishedName);
						}
						catch (Exception ex)
						{
							zentenix.log.Log.WriteException("Exception caching computer information - " + computerData.GUID, ex);
						}
					}
				}


				if (ConfigAD.MeasurePerformance)
				{
					sw.Stop();
					WorkerLog("Took {0}ms to insert new records.", LogCat.Performance, sw.ElapsedMilliseconds);
				}

				changedComputers = null;
			}

			WorkerLog("Removing aged cached computer information.", LogCat.Information);
			// The age passed is one more than the configured cache value, for example 7 becomes 8.
			var numDeleted = LAPSUIDB.ActiveDirectory.DeviceCache.DeleteAged(ConfigAD.CacheDevicePasswords + 1); // it is unlikely that the Microsoft LAPS password cache entry will be older than the up level cache configuration.
			WorkerLog("Removed {0} aged entries.", LogCat.Information, numDeleted);

			// Written after the inserts and the cleanup, also when insert exceptions were caught
			// above. The next scheduled run uses this value as its starting point.
			ConfigAD.CacheDevicePasswordsLastScan = DateTime.UtcNow;

			WorkerLog("Finished caching updated computer information.", LogCat.Information);
		}
	}
}
