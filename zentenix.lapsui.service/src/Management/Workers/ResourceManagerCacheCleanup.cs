/*
 * Asks the resource manager to run its cache cleanup every 5 minutes, starting 60 minutes after
 * the worker starts. The task holds no state and does not use the cancellation token, so all
 * cleanup rules live in ResourceManager.PerformCleanup.
 */
using System.Threading;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.log;
using zentenix.lapsui.configuration;
using zentenix.http;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Management.Workers
{
	class ResourceManagerCacheCleanup : ManagementWorkerTask
	{
		public override string Name
		{
			get { return "Resource Manager Cache Cleanup"; }
		}

		public override string Key
		{
			get { return "ResourceManagerCacheCleanup"; }
		}

		public ResourceManagerCacheCleanup() : base()
		{
			this.ExecuteFrequencyMins = 5;
			this.StartupDelayMins = 60;
		}
		
		protected override void RunWorkerTask(CancellationToken cancellationToken)
		{
			this.WorkerLog("Performing Resource Manager Cache Cleanup...", LogCat.Information2);
			ResourceManager.PerformCleanup();
		}
	}
}
