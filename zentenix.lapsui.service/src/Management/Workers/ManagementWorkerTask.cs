using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.log;
using zentenix.system.Localization;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Db = zentenix.lapsui.db.LAPSDB;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// The base class for scheduled and on-demand workers. RunTask runs a subclass only when it is
    /// due or forced, then works out the next run time.
    /// </summary>
    internal abstract class ManagementWorkerTask : IManagementWorkerTask, IScheduledWorker, IOnDemandWorker, IEquatable<IOnDemandWorker>
    {
        public abstract string Name { get; }
        public abstract string Key { get; }

        protected abstract void RunWorkerTask(CancellationToken cancellationToken);

        /// <summary>
        /// The next time this worker will run.
        /// </summary>
        public DateTime NextUpdate { get; protected set; }

        /// <summary>
        /// Set if the next run is forced.
        /// </summary>
        protected bool NextRunIsForced { get; set; } = false;

        /// <summary>
        /// How many minutes to wait between executing. If zero or negative, this worker is deactivated.
        /// </summary>
        public int ExecuteFrequencyMins { get; protected set; }

        /// <summary>
        /// How many minutes to wait from service startup before executing for the first time.
        /// </summary>
        public int StartupDelayMins { get; protected set; }

        /// <summary>
        /// If null, the worker will run for the first time now + StartupDelayMins. If not null, the worker will run for the first time
        /// at the next occurence of the specified time. Default is null. TimeSpans equal or greater than 24 hours are equivilent to hours, minutes, and
        /// seconds.
        /// </summary>
        public TimeSpan? DesiredStartTime { get; set; } = null;

        /// <summary>
        /// If a DesiredStartTime is specified and has occurred already today, the worker will run for the first time if the current time is less than the 
        /// DesiredStartTime + this value, otherwise it will run tomorrow + this value.
        /// </summary>
        public int DesiredStartTimeTolerance { get; set; } = 6;

        /// <summary>
        /// If set, the worker will run for the first time StartupDelayMins after the service starts.
        /// </summary>
        public bool ForceRunOnServiceStartup { get; set; } = false;

        /// <summary>
        /// Set if settings have been altered in-memory, for example by a form in the console, and the task settings should be reloaded.
        /// </summary>
        public bool ChangesMadeToConfiguration { get; set; } = false;

        /// <summary>
        /// Sets priority for execution, defaults to 5. Lower numbers result in higher priority.
        /// </summary>
        public int Priority { get; protected set; } = 5;

        /// <summary>
        /// Task settings.
        /// </summary>
        public Db.Settings.WorkerScheduling.WorkerSettingsValue Settings { get; set; } = Db.Settings.WorkerScheduling.WorkerSettingsValue.None;

        public ManagementWorkerTask()
        {

        }

        /// <summary>
        /// Comparisons against equatable subclasses are passed to their own Equals, so
        /// tenant-specific rules apply whichever side the call is made on.
        /// </summary>
        public virtual bool Equals(IOnDemandWorker? b)
        {
            if (b == null) return false;

            //If there is a specialised equitable implementation, use that instead to allow parameter based on demand tasks.
            if (b.GetType().IsSubclassOf(typeof(ManagementWorkerTaskEquatable)))
                return b.Equals(this);

            //For standard tasks, the key must match.
            if (b is ManagementWorkerTask a)
                return a.Key == Key;

            return Name == b.Name;
        }

        /// <summary>
        /// Overwrites runtime values with saved DB settings, such as worker execution settings.
        /// </summary>
        public void LoadSettingsFromDatabase()
        {
            if (string.IsNullOrWhiteSpace(Key)) { return; }
            Db.Settings.WorkerScheduling? s = Db.Settings.WorkerScheduling.Get(Key);
            if (s == null) { return; }

            ExecuteFrequencyMins = s.ExecuteFrequencyMins;
            StartupDelayMins = s.StartupDelayMins;
            DesiredStartTime = s.DesiredStartTime;
            DesiredStartTimeTolerance = s.DesiredStartTimeTolerance;
            ForceRunOnServiceStartup = s.ForceRunOnServiceStartup;

            // A stored NextRun of null or MinValue is treated as not set, and the time is worked
            // out again from the loaded frequency.
            if (s.NextRun != null && s.NextRun != DateTime.MinValue)
            {
                NextUpdate = s.NextRun.Value;
            }
            else
            {
                NextUpdate = CalculateNextRun(false);
            }
        }

        /// <summary>
        /// Saves default settings to the database. If a record already exists, nothing happens.
        /// </summary>
        public void SaveDefaults()
        {
            try
            {
                Db.Settings.WorkerScheduling defaults = new Db.Settings.WorkerScheduling()
                {
                    Key = Key,
                    Name = Name,
                    ExecuteFrequencyMins = ExecuteFrequencyMins,
                    StartupDelayMins = StartupDelayMins,
                    DesiredStartTime = DesiredStartTime,
                    DesiredStartTimeTolerance = DesiredStartTimeTolerance,
                    ForceRunOnServiceStartup = ForceRunOnServiceStartup,
                    NextRun = CalculateNextRun(true)
                };

                defaults.InsertDefaults();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception saving worker scheduling defaults.", ex);
            }
        }

        /// <summary>
        /// Calculates execution time during startup.
        /// </summary>
        /// <param name="isStartup"></param>
        /// <returns></returns>
        protected DateTime CalculateNextRun(bool isStartup)
        {
            if (isStartup)
            {
                if (ForceRunOnServiceStartup == false)
                {
                    if (DesiredStartTime != null)
                    {
                        // Only the hour, minute and second of DesiredStartTime are used, so any
                        // day part is ignored.
                        DateTime next = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DesiredStartTime.Value.Hours, DesiredStartTime.Value.Minutes, DesiredStartTime.Value.Seconds);
                        Log.Write($"{GetType().Name} Next Update: {next:dd/MM/yy HH:mm:ss}", LogCat.Debug);
                        if (next < DateTime.Now)
                        {
                            // due later today, within tolerance?
                            if ((DateTime.Now - next).Hours < DesiredStartTimeTolerance)
                            {
                                next = DateTime.Now.AddMinutes(StartupDelayMins);
                                Log.Write($"{GetType().Name} Next Update already passed (within tolerance), next update is now: {next:dd/MM/yy HH:mm:ss}", LogCat.Debug);
                            }
                            else
                            {
                                next = next.AddDays(1);
                                Log.Write($"{GetType().Name} Next Update already passed (outside tolerance), next update is now: {next:dd/MM/yy HH:mm:ss}", LogCat.Debug);
                            }
                        }
                        return next;
                    }
                }

                return DateTime.Now.AddMinutes(StartupDelayMins);
            } else
            {
                // A fixed clock time is kept only when the frequency is a whole number of days
                // (1440 minutes each). Otherwise the next run is now plus the frequency.
                if (DesiredStartTime != null && ExecuteFrequencyMins % 1440 == 0)
                {
                    // Always runs at the same time no matter how long the task takes.
                    DateTime next = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, DesiredStartTime.Value.Hours, DesiredStartTime.Value.Minutes, DesiredStartTime.Value.Seconds);
                    next = next.AddDays(Math.Max(1, ExecuteFrequencyMins / 1440));
                    return next;
                }
            }

            return DateTime.Now.AddMinutes(ExecuteFrequencyMins);
        }

        public virtual void FirstRun()
        {
            
        }

        public virtual void Initialise()
        {
            LoadSettingsFromDatabase();
        }

        public void ForceRun()
        {
            // Setting the time five minutes in the past makes the task due at once, even if the
            // forced flag is not checked.
            NextUpdate = DateTime.Now.AddMinutes(-5);
            NextRunIsForced = true;
        }

        /// <summary>
        /// Override for checks when task is run.
        /// </summary>
        protected virtual void PreTaskRunChecks()
        {
            // This throws before the due check, and RunTask has no catch around it, so a zero
            // frequency sends the exception to the caller.
            if (ExecuteFrequencyMins <= 0)
            {
                throw new NullReferenceException("Execution frequency cannot be zero or negative.");
            }
        }

        public void RunTask(CancellationToken cancellationToken)
        {
            PreTaskRunChecks();

            // A task that is not yet due returns here, without working out a new next run time.
            if (NextRunIsForced == false && NextUpdate > DateTime.Now)
                return;
            if (cancellationToken.IsCancellationRequested) return;
            try
            {
                RunWorkerTask(cancellationToken);
            }
            catch (Exception ex)
            {
                Log.WriteException("Unhandled exception in worker {0}.", ex, GetType().Name);
            }
            // On cancellation the schedule and the forced flag stay as they are, so a forced run
            // is tried again.
            if (cancellationToken.IsCancellationRequested) return;

            SetNextUpdate();

            // Always mark the next run to be executed on schedule.

            NextRunIsForced = false;
        }

        public async Task RunTaskAsync(CancellationToken cancellationToken)
        {
            await Task.Run(() => { RunTask(cancellationToken); }, cancellationToken);
        }

        /// <summary>
        /// Override if required. Defaults to ExecuteFrequencyMins since the last update.
        /// </summary>
        protected virtual void SetNextUpdate()
        {
            NextUpdate = CalculateNextRun(false);
            Log.Write("Next task run is at {0}.", LogCat.Notice, ConfigHelpers.ToFormattedDateTime(NextUpdate, true));
        }

        protected string SystemLanguageString(string name)
        {
            Language lang = new Language(Language.GetFirstLanguageFromTwoLetterName(System.Globalization.CultureInfo.InstalledUICulture.TwoLetterISOLanguageName));
            return lang.GetString(name);
        }

        /// <summary>
        /// If this worker task is being run by the worker scheduler this is true, if it is being triggered by a form, for
        /// example, this is false.
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsScheduledRun()
        {
            return true;
        }

        /// <summary>
        /// Runs the task on demand, saving the next run time for scheduled runs.
        /// </summary>
        /// <param name="cancellationToken"></param>
        public void RunOnDemandWorker(CancellationToken cancellationToken)
        {
            // Initialise reloads the database settings, which replaces any in-memory values set
            // before this call.
            Initialise();       // Load current settings.
            RunTask(cancellationToken);     // Run.
            
            //For scheduled workers, save the next run time.
            if (IsScheduledRun())
            {
                Db.Settings.WorkerScheduling.UpdateNextRun(Key, NextUpdate);
            }
        }

        public virtual double GetProgress()
        {
            return -1.0;
        }

        protected void WorkerLog(string message, LogCat logCategory)
        {
            // When worker logging is off, warnings, errors and critical messages are still
            // written.
            if (   Worker.EnableWorkerLogging == false 
                && logCategory != LogCat.Warning 
                && logCategory != LogCat.Error 
                && logCategory != LogCat.Critical)
                return;
            Log.Write(message, logCategory);
        }
        protected void WorkerLog(string message, LogCat logCategory, params object[] p)
        {
            if (Worker.EnableWorkerLogging == false
                    && logCategory != LogCat.Warning
                    && logCategory != LogCat.Error
                    && logCategory != LogCat.Critical)
                return;
            // The format arguments are applied only after the filter, so messages that are
            // filtered out are never formatted.
            WorkerLog(String.Format(message, p), logCategory);
        }
    }

    /// <summary>
    /// Marks on demand worker tasks as being directly comparable with eachother.
    /// </summary>
    internal abstract class ManagementWorkerTaskEquatable: ManagementWorkerTask
    {
        protected ManagementWorkerTaskEquatable() { }
    }
}
