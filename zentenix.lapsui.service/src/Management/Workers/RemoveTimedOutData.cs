/*
 * Runs three independent cleanups in order: timed out HTTP sessions, aged two factor device cache
 * signatures, and expired Self Service settings. Each has its own try block, so an exception in
 * one is logged and the next still runs. Each step logs either that nothing was removed or the
 * count its cleanup call returned.
 */
using System;
using System.Threading;
using zentenix.log;

using ConfigSecurity = zentenix.lapsui.configuration.Security;
using LAPSUIDB = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
	internal class RemoveTimedOutData : ManagementWorkerTask
	{
		public override string Name
		{
			get
			{
				return "Remove Timed Out Data";
			}
		}
		public override string Key
		{
			get
			{
				return "RemoveTimedOutData";
			}
		}

		public RemoveTimedOutData()
		{
			ExecuteFrequencyMins = 30;
			StartupDelayMins = 30;
		}

		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			WorkerLog("Removing timed out sessions...", LogCat.Information);

			try
			{
				var r = zentenix.http.SessionManager.RemoveTimedOutSessions();

				// r is the count returned by the cleanup call. A zero result only changes which
				// message is logged.
				if (r == 0)
				{
					WorkerLog("No timed out sessions to remove.", LogCat.Information);
				}
				else
				{
					WorkerLog("Removed {0} timed out sessions.", LogCat.Information, r);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Exception removing timed out sessions.", ex);
			}

			WorkerLog("Removing timed out two factor cached items...", LogCat.Information);

			try
			{
				// The age limit passed here is the configured maximum number of days for the two
				// factor cache.
				var r = LAPSUIDB.Security.TwoFactorDeviceCache.DeleteAgedSignatures(ConfigSecurity.MaxTwoFactorAuthenticationCacheDays);

				if (r == 0)
				{
					WorkerLog("No timed out two factor cached items to remove.", LogCat.Information);
				}
				else
				{
					WorkerLog("Removed {0} timed out two factor cached items.", LogCat.Information, r);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Exception removing timed out two factor cache items.", ex);
			}

			WorkerLog("Removing timed out Self Service settings...", LogCat.Information);

			try
			{
				var r = LAPSUIDB.UserSettings.SelfService.DeleteExpired();

				if (r == 0)
				{
					WorkerLog("No timed out Self Service settings to remove.", LogCat.Information);
				}
				else
				{
					WorkerLog("Removed {0} timed out Self Service settings.", LogCat.Information, r);
				}
			}
			catch (Exception ex)
			{
				Log.WriteException("Exception removing timed out Self Service settings.", ex);
			}
		}
	}
}
