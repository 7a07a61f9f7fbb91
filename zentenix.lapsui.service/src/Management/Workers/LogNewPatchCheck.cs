/*
 * Worker that asks the log component to recheck its NewPatch status, by default every twelve hours
 * starting an hour after startup. Any exception is logged here instead of reaching the scheduler.
 */
using System;
using System.Threading;
using zentenix.log;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// Check the log file to see if the current patch could have succeeded.
    /// </summary>
    internal class LogNewPatchCheck : ManagementWorkerTask
    {
        public override string Name => "Post Update Log Check";

        public override string Key => "LogNewPatchCheck";

        public LogNewPatchCheck()
        {
            ExecuteFrequencyMins = 720; // 12 hours
            StartupDelayMins = 60; // 1 hours
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Checking log file NewPatch status...", LogCat.Notice);
            try
            {
                // No completion message follows this call, unlike the other workers.
                Log.RecheckNewPatch();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception checking NewPatch status.", ex);
            }
        }
    }
}
