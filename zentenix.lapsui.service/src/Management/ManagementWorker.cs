/*
 * Runs one long-lived background loop that finds every concrete, non-obsolete ManagementWorkerTask
 * subclass by reflection, prepares each once and caches domain information. Each cycle it starts
 * every worker's RunTaskAsync, waits for all of them up to a configurable timeout, then pauses 60
 * seconds. Other code steers the loop through static fields: the Trigger methods make a later
 * cycle force-run one specific worker, and InitiateScheduledRestart makes the end of a cycle
 * restart the service through cmd.exe. Stop cancels the shared token and ends the process if the
 * loop does not finish within 30 seconds. The remaining methods stop the service or query its
 * state through ServiceController.
 */
using zentenix.activedirectory;
using zentenix.lapsui.service.Management.Workers;
using zentenix.lapsui.configuration;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using zentenix.lapsui.entra;

namespace zentenix.lapsui.service.Management
{
    internal static class ManagementWorker
    {
        /// <summary>
        /// Pause between cycles. The wait in the loop's finally block uses the cancellation wait
        /// handle, so Stop ends the pause early.
        /// </summary>
        private const int WORKER_DELAY_MS = 60000;
        /// <summary>
        /// Returned by ServiceExistsAndIsRunning; Error is returned for any query failure other
        /// than the one HResult treated as not installed.
        /// </summary>
        internal enum ServiceStatus
        {
            NotInstalled = 0,
            Stopped = 1,
            Running = 2,
            Error = 3
        }

        /// <summary>
        /// Created by Start and cancelled by Stop; the loop reads this static field at every check,
        /// so it follows whichever source Start created last.
        /// </summary>
        private static CancellationTokenSource _cancellationToken;
        /// <summary>
        /// The loop task that Stop waits on; null means Start was never called, and Stop then does
        /// nothing.
        /// </summary>
        private static Task _worker;

        /// <summary>
        /// Set by TriggerGroupRefresh and cleared when the loop reaches GroupMembershipUpdater; a
        /// request made after that worker was visited in the current cycle is handled in the next
        /// cycle.
        /// </summary>
        private static bool _groupRefreshRequired = false;
        private static bool _adContainerRefreshRequired = false;
        /// <summary>
        /// Database id of the Entra tenant to refresh. -1 means no request, and only values above 0
        /// are acted on, so a request for 0 is ignored. A newer request overwrites one not yet
        /// handled.
        /// </summary>
        private static long _entraTenantGroupsRefreshRequired = -1;
        /// <summary>
        /// Read in the loop's finally block, so a scheduled restart happens only after the current
        /// cycle's tasks finished or the wait timed out.
        /// </summary>
        private static bool _restartRequired = false;
        /// <summary>
        /// Milliseconds Task.WaitAll waits for one cycle's tasks; -1 waits without limit. Start
        /// overwrites it with Worker.MainWorkerThreadTimeout, so a value from
        /// SetWorkerThreadTimeout lasts only until the next Start.
        /// </summary>
        private static int _mainWorkerThreadTimeout = 300000;

        /// <summary>
        /// Scans only the assembly that defines ManagementWorkerTask. Each type needs a public
        /// parameterless constructor for Activator.CreateInstance; this runs inside the loop task
        /// outside any try, so a throwing constructor ends the loop before its first cycle.
        /// </summary>
        private static ManagementWorkerTask[] getWorkers()
        {
            List<ManagementWorkerTask> workers = new List<ManagementWorkerTask>();
            IEnumerable<Type> workerTypes = Assembly.GetAssembly(typeof(ManagementWorkerTask))
                .GetTypes()
                .Where(mt => mt.IsClass && !mt.IsAbstract && mt.IsSubclassOf(typeof(ManagementWorkerTask)));

            foreach (Type mt in workerTypes)
            {
                // A type marked Obsolete is skipped, which takes that worker out of the rotation.
                var attr = mt.GetCustomAttribute<ObsoleteAttribute>();
                if (attr == null)
                {
                    workers.Add((ManagementWorkerTask)Activator.CreateInstance(mt));
                }
            }

            return workers.ToArray();
        }

        public static void Start()
        {
            _mainWorkerThreadTimeout = Worker.MainWorkerThreadTimeout;

            _cancellationToken = new CancellationTokenSource();

            // LongRunning asks for a dedicated thread, as this loop blocks for the life of the
            // service.
            TaskFactory tf = new TaskFactory(_cancellationToken.Token, TaskCreationOptions.LongRunning, TaskContinuationOptions.None, TaskScheduler.Current);

            _worker = tf.StartNew(() =>
            {
                // Instances are created once and reused every cycle, so any state a worker keeps
                // in fields carries over between runs.
                var workers = getWorkers();

                // Ensure all the worker settings are set before we start.
                foreach (var worker in workers)
                {
                    // These calls are outside any try, so an exception here ends the loop task
                    // before domain information is cached.
                    worker.SaveDefaults();
                    worker.Initialise();
                }

                try
                {
                    Log.Write("Creating cache of domain information for future use...", LogCat.System);

                    // A caching failure is only logged; the loop starts regardless.
                    DomainInfo.RefreshCache(ActiveDirectory.ForestQueryConfig(true));

                    Log.Write("Finished creating cache of domain information.", LogCat.System);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Error caching domain information.", ex);
                }

                Task[] taskList;
                Dictionary<int, string> taskDictionary;

                while (!_cancellationToken.Token.IsCancellationRequested)
                {
                    try
                    {
                        Log.Write("Running management tasks...", LogCat.Information);

                        List<Task> taskListBuilder = new List<Task>();
                        Dictionary<int, string> taskDictionaryBuilder = new Dictionary<int, string>();

                        // Workers are started in array order without awaiting each other; the
                        // collected tasks are waited on together after the loop.
                        foreach (var workerTask in workers)
                        {
                            if (_cancellationToken.Token.IsCancellationRequested)
                            {
                                Log.Write("ManagementWorker thread received cancellation token. Stopping.", LogCat.Debug);
                                break;
                            }

                            // Exceptions thrown while starting or force-running one worker are
                            // caught here, so the remaining workers still start this cycle.
                            try
                            {
                                // Types are matched exactly, so a subclass of
                                // GroupMembershipUpdater is not force-run. The flag is cleared
                                // before ForceRun, so a trigger arriving during the run stays set
                                // for a later cycle.
                                if (_groupRefreshRequired && workerTask.GetType() == typeof(GroupMembershipUpdater))
                                {
                                    Log.Write("Immediate initialisation of Group Membership Updater requested.", LogCat.Debug);
                                    _groupRefreshRequired = false;
                                    workerTask.ForceRun();
                                }
                                else if (_adContainerRefreshRequired && workerTask.GetType() == typeof(ActiveDirectoryStructureUpdate))
                                {
                                    Log.Write("Immediate initialisation of Active Directory Structure Updater requested.", LogCat.Debug);
                                    _adContainerRefreshRequired = false;
                                    workerTask.ForceRun();
                                }
                                else if (_entraTenantGroupsRefreshRequired > 0 && workerTask.GetType() == typeof(EntraCollectionRefresh))
                                {
                                    Log.Write("Immediate initialisation of Entra Group Refresh requested on group {0}.", LogCat.Debug, _entraTenantGroupsRefreshRequired);
                                    ((workerTask as EntraCollectionRefresh).TenantDBID) = _entraTenantGroupsRefreshRequired;
                                    _entraTenantGroupsRefreshRequired = -1;

                                    workerTask.ForceRun();
                                }


                                // If two workers return the same Task object, both names are
                                // joined under its id, e.g. "A, B", for the timeout report.
                                Task t = workerTask.RunTaskAsync(_cancellationToken.Token);
                                if (taskDictionaryBuilder.ContainsKey(t.Id))
                                {
                                    taskDictionaryBuilder[t.Id] = taskDictionaryBuilder[t.Id] + ", " + workerTask.GetType().Name;
                                }
                                else
                                {
                                    taskDictionaryBuilder.Add(t.Id, workerTask.GetType().Name);
                                }
                                taskListBuilder.Add(t);
                            }
                            catch (TaskCanceledException)
                            {
                                Log.Write("Task cancelled while running Management Worker Task {0}", LogCat.System, workerTask.GetType().Name);
                            }
                            catch (OperationCanceledException)
                            {
                                Log.Write("Operation cancelled while running Management Worker Task {0}", LogCat.System, workerTask.GetType().Name);
                            }
                            catch (Exception ex)
                            {
                                Log.WriteException("Exception running Management Worker Task {0}", ex, workerTask.GetType().Name);
                            }

                        }

                        taskList = taskListBuilder.ToArray();
                        taskDictionary = taskDictionaryBuilder;
                        
                        // A timeout does not cancel anything: each task's id, status and worker
                        // names are logged at Critical, the cycle ends, and unfinished tasks are
                        // left running.
                        if (!Task.WaitAll(taskList, _mainWorkerThreadTimeout))
                        {
                            Log.Write("Timed out waiting for tasks to run (waited {0}ms).", LogCat.Critical, _mainWorkerThreadTimeout);
                            
                            foreach (var t in taskList)
                            {
                                if (t != null)
                                {
                                    string taskName = "Unknown Task";
                                    if (taskDictionary.ContainsKey(t.Id))
                                    {
                                        taskName = taskDictionary[t.Id];
                                    }
                                    Log.Write("  Task {0} => {1} ({2}).", LogCat.Critical, t.Id, t.Status.ToString(), taskName);
                                }
                            }
                        }

                        Log.Write("Finished running management tasks.", LogCat.Information);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception in Management Worker.", ex);
                    }
                    finally
                    {
                        // Being in finally, a scheduled restart is attempted even after a cycle
                        // that threw. The log is flushed first so buffered entries are written
                        // before the service is stopped.
                        if (_restartRequired)
                        {
                            Log.Flush();
                            DoRestart();
                        }

                        // WaitOne returns as soon as the token is cancelled, and the while
                        // condition then ends the loop without waiting out the 60 seconds.
                        _cancellationToken.Token.WaitHandle.WaitOne(WORKER_DELAY_MS);
                    }
                }
            }, _cancellationToken.Token);

        }

        public static void Stop()
        {
            if (_worker != null)
            {
                Log.Write("Attempting shutdown of worker threads...", LogCat.System);

                try
                {
                    Log.Write("Sending cancellation token.", LogCat.Debug);
                    // Passing true makes the first exception from a registered callback propagate
                    // at once; it is logged and the wait below still runs.
                    _cancellationToken.Cancel(true);
                    Log.Write("Cancellation token sent.", LogCat.Debug);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception cancelling worker thread.", ex);
                }

                var serviceStopping = false;
                if (_worker != null)
                {
                    Log.Write("Waiting for all worker threads to stop (maximum 30 seconds)...", LogCat.Debug);
                    // Cancellation is only checked between workers and in the pause, so a cycle
                    // blocked in Task.WaitAll with the default 300000 ms timeout can outlast these
                    // 30 seconds.
                    if (!Task.WaitAll(new[] { _worker }, 30 * 1000))
                    {
                        Log.Write("Timed out waiting for worker thread to stop.", LogCat.Critical);
                        serviceStopping = true;
                    }
                    else
                    {
                        Log.Write("Worker thread stopped.", LogCat.System);
                    }
                    
                    Log.Flush();
                }

                if (serviceStopping)
                {
                    // When the loop has not stopped in time, the whole process ends with exit code
                    // 500.
                    Environment.Exit(500);
                }
            }
        }
        /// <summary>
        /// Negative input maps to -1, which Task.WaitAll treats as no limit; otherwise seconds
        /// become milliseconds, e.g. 300 gives 300000. An input of 0 makes every cycle with an
        /// unfinished task count as timed out. Inputs above 2147483 overflow the int
        /// multiplication.
        /// </summary>
        public static void SetWorkerThreadTimeout(int timeoutInSeconds)
        {
            if (timeoutInSeconds < 0)
            {
                _mainWorkerThreadTimeout = -1;
                return;
            }

            _mainWorkerThreadTimeout = timeoutInSeconds * 1000;
        }

        /// <summary>
        /// Only sets the flag; the refresh runs when the loop next reaches GroupMembershipUpdater.
        /// </summary>
        public static void TriggerGroupRefresh(string reason)
        {
            Log.Write("Triggering a Group Refresh. The reason given was: {0}", LogCat.System, reason);
            _groupRefreshRequired = true;
        }

        /// <summary>
        /// Handled like the group refresh, but the request is not logged here.
        /// </summary>
        public static void TriggerADContainerRefresh()
        {
            _adContainerRefreshRequired = true;
        }

        /// <summary>
        /// Values of 0 or below are ignored by the loop.
        /// </summary>
        public static void TriggerEntraTenantGroupRefresh(long tenantDbId)
        {
            _entraTenantGroupsRefreshRequired = tenantDbId;
        }

        /// <summary>
        /// Defers the restart until the loop's next finally block; InitiateImmediateRestart
        /// restarts straight away on the caller's thread.
        /// </summary>
        public static void InitiateScheduledRestart()
        {
            _restartRequired = true;
            Log.Write("Service restart scheduled.", LogCat.System);
        }
        public static void InitiateImmediateRestart()
        {
            DoRestart();
        }

        /// <summary>
        /// Clears the scheduled flag first so the restart is not repeated. net stop and net start
        /// are chained with &amp;, so start runs even if stop fails, and cmd.exe is started without
        /// waiting for it to exit. Only a failure to launch cmd.exe is handled: it is logged and
        /// Start is called again.
        /// </summary>
        private static void DoRestart()
        {
            _restartRequired = false;

            Log.Write("Initiating Service Restart.", LogCat.Critical);

            // The same service name appears in StopService and ServiceExistsAndIsRunning; all
            // three must change together.
            string serviceName = "OVERLAPSProTrial";

            try
            {
                // Get Path to CMD.EXE 
                string executablePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");

                System.Diagnostics.Process cmd = new System.Diagnostics.Process();

                cmd.StartInfo.FileName = executablePath;
                cmd.StartInfo.Arguments = $"/c net stop \"{serviceName}\" & net start \"{serviceName}\"";
                cmd.StartInfo.CreateNoWindow = true;
                cmd.Start();
            }
            catch (Exception ex)
            {
                Log.WriteException("Failed to launch restart process.", ex);
                Log.Write("Reinitialising Worker.", LogCat.System);
                Start();
            }
        }

        /// <summary>
        /// Returns true when the net stop process exits within 30 seconds, whatever its exit code,
        /// and false on timeout or a launch failure.
        /// </summary>
        internal static bool StopService()
        {
            Log.Write("Initiating Service Shutdown.", LogCat.Critical);

            string serviceName = "OVERLAPSProTrial";

            try
            {
                // Get Path to CMD.EXE 
                string executablePath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe");

                var cmd = new System.Diagnostics.Process();

                cmd.StartInfo.FileName = executablePath;
                cmd.StartInfo.Arguments = $"/c net stop \"{serviceName}\"";
                cmd.StartInfo.CreateNoWindow = true;
                cmd.Start();

                Log.Write("Waiting up to 30 seconds for service to shutdown gracefully...", LogCat.System);

                var stopped = cmd.WaitForExit(30 * 1000);
                
                if (!stopped)
                {
                    Log.Write("Service did not shutdown in time.", LogCat.Critical);
                    return false;
                }

                Log.Write("Service shutdown.", LogCat.System);

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Failed to launch shutdown process.", ex);
                return false;
            }
        }

        /// <summary>
        /// Reading ServiceName forces the controller to look the service up, which is how a missing
        /// service is detected. One specific HResult on InvalidOperationException maps to
        /// NotInstalled, and any other value maps to Error.
        /// </summary>
        internal static ServiceStatus ServiceExistsAndIsRunning(bool waitForStopIfStopping)
        {
            var sc = new System.ServiceProcess.ServiceController("OVERLAPSProTrial");

            try
            {
                var _ = sc.ServiceName;
            } catch (InvalidOperationException ex)
            {
                if (ex.HResult == -2146233079)
                {
                    Log.Write("Service is not installed.", LogCat.System);
                    return ServiceStatus.NotInstalled;
                } else
                {
                    Log.WriteException("Exception querying service. Assuming it is running.", ex);
                    return ServiceStatus.Error;
                }
            }

            // StartPending counts as Running. StopPending is waited on only when
            // waitForStopIfStopping is true, and WaitForStatus has no timeout, so the call can
            // block until the stop completes. Every other state, including the paused ones,
            // reports Stopped.
            if (sc.Status == System.ServiceProcess.ServiceControllerStatus.Running || sc.Status == System.ServiceProcess.ServiceControllerStatus.StartPending)
            {
                Log.Write("Service is running.", LogCat.System);
                return ServiceStatus.Running;
            }
            else if (sc.Status == System.ServiceProcess.ServiceControllerStatus.StopPending & waitForStopIfStopping)
            {
                Log.Write("Service is pending stop, waiting for it to finish...", LogCat.System);
                sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
            }

            Log.Write("Service is stopped.", LogCat.System);
            return ServiceStatus.Stopped;
        }

    }
}
