using zentenix.lapsui.configuration;
using Configuration = zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Management;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace zentenix.lapsui.service.Management
{
    /// <summary>
    /// Provides a background worker to handle queued tasks outside execution of the web service thread.
    /// </summary>
    internal class ComputerManagementWorker
    {
        #region Private Constants

        /// <summary>
        /// The pause between polling cycles, also used as the wait limit when shutting down.
        /// </summary>
        private const int WORKER_DELAY_MS = 30000;

        #endregion Private Constants

        #region Private Static Members

        /// <summary>
        /// These start at 16 and are replaced from configuration by updateSettings on the first
        /// loop pass, then about every five minutes.
        /// </summary>
        private static int MaxParallelTasks = 16;
        private static int MaxBatchSize = 16;

        private static CancellationTokenSource _cancellationToken;
        private static Task _worker;

        #endregion Private Static Members

        #region Public Static Members

        /// <summary>
        /// MinValue makes the first comparison with UtcNow true, so settings and cleanup both run
        /// on the first cycle.
        /// </summary>
        public static DateTime nextSettingsCheck = DateTime.MinValue;
        private static DateTime nextCleanupCheck = DateTime.MinValue;

        #endregion Public Static Members

        #region Thread Control

        /// <summary>
        /// Starts the task dispatcher processing queued tasks.
        /// </summary>
        public static void Start()
        {
            _cancellationToken = new();
            // LongRunning asks the scheduler for a dedicated thread, because this loop blocks for
            // the life of the service.
            TaskFactory taskFactory = new(_cancellationToken.Token, TaskCreationOptions.LongRunning, TaskContinuationOptions.None, TaskScheduler.Current);
            _worker = taskFactory.StartNew(() =>
            {
                Log.Write("Starting Computer Management worker thread.", LogCat.Debug);

                // Check whether we should clear the queue on service startup
                if (Configuration.ComputerManagement.ClearManagementTasksOnServiceStart)
                {
                    Log.Write("Clearing Computer Management worker queue on service startup...", LogCat.Debug);
                    try
                    {
                        // Clear the worker queue
                        int count = LAPSDB.Management.ComputerManagementData.ClearQueue();
                        Log.Write("Cleared {0} pending items from the Computer Management worker queue.", LogCat.Debug, count);
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Failed to clear Computer Management worker queue.", ex);
                    }
                }

                // The loop ends only on cancellation; the catch keeps a failing cycle from ending
                // the worker.
                while (true)
                {
                    if (_cancellationToken.Token.IsCancellationRequested)
                        break;

                    try
                    {
                        // Check whether we need to update settings
                        if (nextSettingsCheck < DateTime.UtcNow)
                            nextSettingsCheck = updateSettings();

                        // Call main routine
                        RunWorkerWithoutTransaction();
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Unhandled exception in Computer Management worker.", ex);
                    }
                    finally
                    {
                        // The wait is done on the token's handle so Stop wakes the thread at once
                        // instead of after the full 30 seconds.
                        _cancellationToken.Token.WaitHandle.WaitOne(WORKER_DELAY_MS);
                    }
                }
            }
            , _cancellationToken.Token);
        }

        /// <summary>
        /// Stops the task dispatcher thread.
        /// </summary>
        public static void Stop()
        {
            if (_worker != null)
            {
                Log.Write("Attempting shutdown of computer management worker threads...", LogCat.Information);
                bool problem = false;

                try
                {
                    _cancellationToken.Cancel(true);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception cancelling worker thread.", ex);
                }

                // When the worker does not stop within 30 seconds, the log is flushed and the
                // process exits with code 500 rather than leaving a thread running.
                if (!Task.WaitAll([_worker], WORKER_DELAY_MS))
                {
                    Log.Write("Timed out waiting for worker thread to stop.", LogCat.Critical);
                    problem = true;
                }
                else
                {
                    Log.Write("Worker thread stopped.", LogCat.Information);
                }

                Log.Flush();
                if (problem)
                {
                    Environment.Exit(500);
                }
            }
        }

        #endregion Thread Control

        #region Worker Threads

        private static void RunWorkerWithoutTransaction()
        {
            try
            {
                // Gets a batch of tasks to process and update them to in-progress
                string batchID = LAPSDB.Management.ComputerManagementData.CreateBatch(MaxBatchSize);
                // A blank batch ID means nothing was taken from the queue, so this cycle has no
                // work.
                if (string.IsNullOrWhiteSpace(batchID))
                    return;

                // Get the batch items
                IReadOnlyList<ComputerManagementData> queued = LAPSDB.Management.ComputerManagementData.GetBatch(batchID);
                if (queued.Count > 0)
                {
                    Log.Write("Dequeued {0} tasks for processing.", LogCat.Debug, queued.Count);

                    // Create a new ParallelOptions instance for Parallel.ForEach to use.
                    // Limit the function to using n CPUs (for eg if we need 1 core, and
                    // this runs queries in parallel we'd need to end up with n + 1 cores
                    // total).
                    ParallelOptions parallelOptions = new()
                    {
                        CancellationToken = _cancellationToken.Token,
                        MaxDegreeOfParallelism = MaxParallelTasks
                    };

                    // Iterate all queued tasks
                    try
                    {
                    Parallel.ForEach(queued, parallelOptions, t =>
                    {
                        try
                        {
                            // Turn queued items into ComputerManagementTask objects
                            ComputerManagementTask task = ComputerManagementTask.DeSerialize(t.TaskData);
                            // A task whose data cannot be turned back into an object is not
                            // updated here; ReturnRemainingToQueue below handles unfinished items.
                            if (task != null)
                            {
                                // The handler is attached before running the task and removed in
                                // finally, so history writes apply only while the task runs and
                                // the task holds no handler afterwards.
                                task.HistoryLogInsert += TaskObject_HistoryLogInsert;

                                try
                                {
                                    // Run the task and log if there is an exception running it
                                    task.RunTask();
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException("Exception running Computer Management Task: {0}", ex, t.CMDID);
                                }
                                finally
                                {
                                    // Disconnect event handler
                                    task.HistoryLogInsert -= TaskObject_HistoryLogInsert;
                                }

                                // Update the database with the task result
                                if (!LAPSDB.Management.ComputerManagementData.UpdateTask(t.CMDID, LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.Completed, task.Serialize()))
                                {
                                    Log.Write("Failed to update database for task {0}.", LogCat.Error, t.CMDID);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Exception in Computer Management Task: {0}", ex, t.CMDID);
                            // Rethrowing makes Parallel.ForEach end with an AggregateException,
                            // after which the return-to-queue step still runs and the exception
                            // is logged by the outer catch.
                            throw;
                        }
                    });
                    }
                    finally
                    {
                        // Return any items that haven't been completed to the pool, also when the loop is cancelled or fails
                        LAPSDB.Management.ComputerManagementData.ReturnRemainingToQueue(batchID);
                    }
                }

                // Last step, check if we need to remove any aged queue items
                if (nextCleanupCheck < DateTime.UtcNow)
                {
                    // The cleanup reschedules itself using the time that RemoveAgedOutput returns.
                    nextCleanupCheck = RemoveAgedOutput();
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception in Computer Management worker.", ex);
            }
        }

        private static void TaskObject_HistoryLogInsert(LAPSDB.History.HistoryAction action, long userID, string message, params string[] p)
        {
            // Create a history log item
            if (!LAPSDB.History.HistoryLog.Insert(action, userID, message, p))
            {
                Log.Write("Failed to write entry to History Log.", LogCat.Error);
            }
        }

        #endregion Worker Threads

        #region Interface Methods

        public static bool AddTask(ComputerManagementTask task)
        {
            // Add a task to the queue
            Log.Write("Enqueuing new task: {0}", LogCat.Debug, task);

            // Insert into database
            ComputerManagementData queue = new()
            {
                UserID = task.UserID,
                ComputerGUID = task.ComputerGUID,
                ContainerID = task.ContainerID,
                TaskTypeID = task.GUID,
                TaskData = task.Serialize()
            };

            // Insert
            return queue.Enqueue();
        }

        /// <summary>
        /// Removes queued and complete tasks that have aged out according to the configuration settings.
        /// </summary>
        /// <returns>
        /// A <see cref="DateTime"/> value indicating when the function should be run again (based on a minimum of the
        /// queued and completed max aging settings).
        /// </returns>
        private static DateTime RemoveAgedOutput()
        {
            // Get setting
            int queuedMaxAge = Configuration.ComputerManagement.QueuedMaxAgeInMins;
            int completedMaxAge = Configuration.ComputerManagement.CompletedMaxAgeInMins;

            // Validate settings
            if (queuedMaxAge < 5)
                queuedMaxAge = 5;
            if (completedMaxAge < 5)
                completedMaxAge = 5;

            // Remove aged items
            Log.Write("Removing aged computer management tasks (queued for longer than {0} mins, or completed more than {1} mins ago).", LogCat.Information, queuedMaxAge, completedMaxAge);
            long queuedRemoved = LAPSDB.Management.ComputerManagementData.RemoveAged(LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.Queued, queuedMaxAge);
            long completedRemoved = LAPSDB.Management.ComputerManagementData.RemoveAged(LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.Completed, completedMaxAge);
            Log.Write("Removed {0} aged queued computer management tasks, and {1} aged completed tasks.", LogCat.Information, queuedRemoved, completedRemoved);

            // The next run uses the smaller of the two ages; for example, queued 10 and completed
            // 60 gives the next run 10 minutes from now.
            if (queuedMaxAge < completedMaxAge)
            {
                // Return the most recent
                return DateTime.UtcNow.AddMinutes(queuedMaxAge);
            }
            else
            {
                // Return the completed max age
                return DateTime.UtcNow.AddMinutes(completedMaxAge);
            }
        }

        private static DateTime updateSettings()
        {
            #region Max Runspaces

            // Configured values are applied without range checks.
            int maxThreads = Configuration.ComputerManagement.MaxThreads;
            if (MaxParallelTasks != maxThreads)
            {
                Log.Write("Changing Computer Management Worker's Max Threads from {0} to {1}.", LogCat.Information, MaxParallelTasks, maxThreads);
                MaxParallelTasks = maxThreads;
            }

            #endregion Max Runspaces

            #region Batch Size

            int batchSize = Configuration.ComputerManagement.MaxBatchSize;
            if (MaxBatchSize != batchSize)
            {
                Log.Write("Changing Computer Management Worker's Max Batch Size from {0} to {1}.", LogCat.Information, MaxBatchSize, batchSize);
                MaxBatchSize = batchSize;
            }

            #endregion Batch Size

            // Settings are read again five minutes after each check.
            return DateTime.UtcNow.AddMinutes(5);
        }

        #endregion Interface Methods
    }
}
