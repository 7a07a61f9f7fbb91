/*
 * Runs queued on-demand workers one at a time on a background loop and feeds that queue from
 * database schedules. Start registers every concrete, non-obsolete IScheduledWorker type under its
 * Key, then starts two long-running loops. The first takes workers from a blocking queue and runs
 * them; the second periodically reads pending keys from the database and queues fresh instances of
 * the matching types. Other code queues work through AddOnDemandTask and reads the running worker
 * and its progress. Queue membership checks rely on each worker's Equals. Stop closes the queue,
 * cancels both loops and waits a bounded time for the queue to empty.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using zentenix.lapsui.db;
using zentenix.lapsui.configuration;
using zentenix.log;

namespace zentenix.lapsui.service.Management
{
    internal static class OnDemandWorkerManager
    {
        /// <summary>
        /// Maps each scheduled worker's Key to its type; filled by RegisterScheduledTasks. On a
        /// duplicate key, whichever type GetTypes returned first keeps the key.
        /// </summary>
        private static Dictionary<string, Type> _scheduledTaskRegister = new Dictionary<string, Type>();
        private static List<Type> _onDemandRegister = new List<Type>();

        /// <summary>
        /// Unbounded first-in first-out queue (BlockingCollection's default backing store is a
        /// ConcurrentQueue), shared by AddOnDemandTask, the scheduler loop and the consumer loop.
        /// </summary>
        private static BlockingCollection<IOnDemandWorker> _scheduler = new BlockingCollection<IOnDemandWorker>();
        /// <summary>
        /// Created with the class and shared by both loops and Stop.
        /// </summary>
        private static CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// Worker currently being run by the consumer loop, or null. GetRunningWorker,
        /// WorkerIsInQueue and GetProgress read it without taking the lock.
        /// </summary>
        private static IOnDemandWorker _runningTask = null;
        /// <summary>
        /// Serialises registration, the pending-task check and the post-run logging.
        /// </summary>
        private static object _lockObject = new object();
        /// <summary>
        /// True while the consumer loop runs a worker; the scheduler loop skips its database check
        /// while it is set.
        /// </summary>
        private static bool _taskRunning = false;


        /// <summary>
        /// Each type is instantiated once to read its Key. That instance runs Initialise, FirstRun
        /// and SaveDefaults in that order and is then discarded, because only the type is stored
        /// and CheckForScheduledTasks creates fresh instances later. A failure in one type is
        /// logged, and the other types still register.
        /// </summary>
        private static void RegisterScheduledTasks()
        {
            Log.Write("Registering scheduled tasks...", LogCat.Debug);

            lock (_lockObject)
            {
                try
                {
                    // IsAssignableFrom also matches types that get IScheduledWorker through a base
                    // class. Only the assembly defining the interface is scanned.
                    IEnumerable<Type> workers = Assembly.GetAssembly(typeof(IScheduledWorker)).GetTypes()
                            .Where(mt => mt.IsClass && !mt.IsAbstract && typeof(IScheduledWorker).IsAssignableFrom(mt));

                    foreach (Type mt in workers)
                    {
                        try
                        {
                            var attr = mt.GetCustomAttribute<ObsoleteAttribute>();
                            if (attr != null)
                            {
                                continue;
                            }

                            IScheduledWorker worker = (IScheduledWorker)Activator.CreateInstance(mt);
                            if (_scheduledTaskRegister.ContainsKey(worker.Key))
                            {
                                Log.Write("Found duplicate Scheduled Task Worker: " + worker.Key, LogCat.Critical);
                                continue;
                            }

                            _scheduledTaskRegister.Add(worker.Key, mt);

                            worker.Initialise();
                            worker.FirstRun();
                            worker.SaveDefaults();
                            Log.Write("Found Scheduled Task Worker: " + worker.Name + ", Next run is at: " + worker.NextUpdate.ToFormattedDateTime(true), LogCat.Debug);

                        }
                        catch (Exception exMt)
                        {
                            Log.WriteException("Exception registering scheduled task: " + mt.Name + ".", exMt);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception registering scheduled tasks.", ex);
                }
            }

        }

        /// <summary>
        /// For each pending key, a new instance is queued only if the key is registered and its
        /// type also implements IOnDemandWorker; unregistered keys are skipped silently. Duplicate
        /// suppression compares a fresh instance through Contains, so it works only if the type's
        /// Equals treats separate instances as equal.
        /// </summary>
        private static void CheckForScheduledTasks()
        {
            lock(_lockObject)
            {
                IReadOnlyList<string> pending = LAPSDB.Settings.WorkerScheduling.GetPending();
                if (pending.Any())
                {
                    foreach (string pendingKey in pending)
                    {
                        if (_scheduledTaskRegister.ContainsKey(pendingKey) && _scheduledTaskRegister[pendingKey].IsClass && !_scheduledTaskRegister[pendingKey].IsAbstract && typeof(IOnDemandWorker).IsAssignableFrom(_scheduledTaskRegister[pendingKey]))
                        {
                            Log.Write("Found pending Scheduled Task: " + _scheduledTaskRegister[pendingKey].Name + ". Adding to the scheduler to run in the next available slot.", LogCat.Debug);
                            IOnDemandWorker worker = (IOnDemandWorker)Activator.CreateInstance(_scheduledTaskRegister[pendingKey]);
                            // Ensure we don't queue this multiple times.
                            if (!_scheduler.Contains(worker))
                            {
                                _scheduler.Add(worker);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Duplicates are detected with the worker's Equals. After Stop has called CompleteAdding,
        /// BlockingCollection.Add throws InvalidOperationException to the caller.
        /// </summary>
        public static void AddOnDemandTask(IOnDemandWorker worker)
        {
            Log.Write("Adding On-Demand worker task: " + worker.Name, LogCat.Debug);
            if (!_scheduler.Contains(worker))
            {
                Log.Write("The task has been queued.", LogCat.Debug);
                _scheduler.Add(worker);
            } else
            {
                Log.Write("Task already queued.", LogCat.Debug);
            }
        }

        /// <summary>
        /// Returns the live running instance rather than the argument, so callers can read its
        /// state; returns null when nothing equal to the argument is running.
        /// </summary>
        public static IOnDemandWorker GetRunningWorker(IOnDemandWorker expectedWorker)
        {
            if (_runningTask != null && expectedWorker.Equals(_runningTask))
            {
                return _runningTask;
            }

            return null;
        }

        /// <summary>
        /// With includeRunning false, only workers still waiting in the queue count.
        /// </summary>
        public static bool WorkerIsInQueue(IOnDemandWorker worker, bool includeRunning)
        {
            if (includeRunning && _runningTask != null && worker.Equals(_runningTask))
            {
                return true;
            }

            // Then check the scheduler

            if (!_scheduler.Contains(worker))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Progress is read from the argument's GetProgress, not from the running instance's, even
        /// though the two only need to be Equal; the result is 0 whenever the argument is not the
        /// running worker.
        /// </summary>
        public static double GetProgress(IOnDemandWorker worker)
        {
            if (_runningTask != null && worker.Equals(_runningTask))
            {
                return worker.GetProgress();
            }

            return 0;
        }

        public static void Start()
        {
            Log.Write("Starting On Demand Worker Manager Service...", LogCat.Debug);

            RegisterScheduledTasks();

            var tf = new TaskFactory(
                _cancellationTokenSource.Token,
                TaskCreationOptions.LongRunning,
                TaskContinuationOptions.LongRunning,
                null
            );

            // On demand worker queue
            tf.StartNew(async () => {
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Nothing running right now!
                    _runningTask = null;

                    // Take blocks until an item arrives. Once CompleteAdding has been called and
                    // the queue is empty, Take throws InvalidOperationException, which is
                    // swallowed so _runningTask stays null. Cancellation makes Take throw
                    // OperationCanceledException, which is not caught and ends this loop's task.
                    try
                    {
                        // Blocking here...
                        _runningTask = _scheduler.Take(_cancellationTokenSource.Token);
                    }
                    catch (ObjectDisposedException) { } // This is the actual desired outcome
                    catch (InvalidOperationException) { } // This is the actual desired outcome


                    if (_runningTask != null)
                    {
                        _taskRunning = true;
                        try
                        {
                            var isSchedulableWorker = false;
                            var taskType = _runningTask.GetType();
                            // Scheduled workers reload their settings from the database before
                            // each run, so settings saved after the instance was built are
                            // applied.
                            if (typeof(IScheduledWorker).IsAssignableFrom(taskType))
                            {
                                // Inject any new settings data
                                isSchedulableWorker = true;

                                ((IScheduledWorker)_runningTask).LoadSettingsFromDatabase();
                            }

                            // Now run the task
                            try
                            {
                                Log.Write("Running queued worker task: " + _runningTask.Name, LogCat.Debug);
                                // The worker runs synchronously on this loop, so queued workers
                                // run strictly one after another. An exception is logged, and the
                                // NextUpdate log below still runs.
                                _runningTask.RunOnDemandWorker(_cancellationTokenSource.Token);
                            }
                            catch (Exception exWorkerTask)
                            {
                                Log.WriteException("Exception running task " + _runningTask.Name + ".", exWorkerTask);
                            }


                            lock (_lockObject)
                            {
                                if (isSchedulableWorker)
                                {
                                    Log.Write("Scheduled Task Worker: " + taskType.Name + " next run is at: " + ((IScheduledWorker)_runningTask).NextUpdate.ToFormattedDateTime(true), LogCat.Debug);
                                }
                            }

                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception handling task " + _runningTask.Name + ".", ex);
                        }
                        finally
                        {
                            // Clean up after ourselves.
                            _taskRunning = false;
                            _runningTask = null;
                        }
                    }
                    // Short pause between items. Cancellation makes Task.Delay throw, which ends
                    // this loop.
                    await Task.Delay(100, _cancellationTokenSource.Token);
                }
            }, _cancellationTokenSource.Token);

            // Scheduled Task Worker Scheduler
            tf.StartNew(async () => {
                // Polls every Worker.SchedulerTaskCheckFrequencySeconds; e.g. 30 gives a 30000 ms
                // delay. A failed database check is logged and the loop continues.
                while (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Check for scheduled tasks
                    if (!_taskRunning)
                    {
                        try
                        {
                            CheckForScheduledTasks();
                        }
                        catch (Exception exCheck)
                        {
                            Log.WriteException("Exception checking for scheduled tasks.", exCheck);
                        }
                    }
                    await Task.Delay(Worker.SchedulerTaskCheckFrequencySeconds * 1000, _cancellationTokenSource.Token);
                }
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// CompleteAdding comes first, so later AddOnDemandTask calls throw and Take stops waiting
        /// once the queue is empty; cancellation then ends both loops. The wait polls every 500 ms
        /// and gives up after two minutes. It ends as soon as nothing is left queued and does not
        /// wait for a running worker.
        /// </summary>
        public static void Stop()
        {
            _scheduler.CompleteAdding();
            _cancellationTokenSource.Cancel();

            var timeOut = DateTime.UtcNow.AddMinutes(2);
            while (_scheduler.Count > 0 && timeOut > DateTime.UtcNow)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

    }
}
