using static zentenix.lapsui.db.LAPSDB.Settings.WorkerScheduling;
using System;
using System.Linq;

namespace zentenix.lapsui.service.Management
{
    /// <summary>
    /// Worker that also runs on a schedule read from database settings stored under Key.
    /// </summary>
    internal interface IScheduledWorker : IOnDemandWorker
    {
        /// <summary>
        /// Database key used to store settings for this worker.
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Returns the time at which this worker should next run.
        /// </summary>
        DateTime NextUpdate { get; }

        /// <summary>
        /// Priority to assign when there are more workers ready to update than there are possible simulataneous updates.
        /// </summary>
        int Priority { get; }

        /// <summary>
        /// Defines the time between each worker execution.
        /// </summary>
        int ExecuteFrequencyMins { get; }

        /// <summary>
        /// Defines the time between service starting and the worker firing off for the first time.
        /// </summary>
        int StartupDelayMins { get; }

        /// <summary>
        /// Where there a worker should run at a specific time of day, set this time. The task scheduling code will
        /// attempt to find a date/time where the time of day is as close to this time as possible, but when needed will
        /// run the worker off schedule to ensure we maintain the specified frequency.
        /// </summary>
        TimeSpan? DesiredStartTime { get; }

        /// <summary>
        /// Allows a tolerance to be set on <see cref="DesiredStartTime"/>, so the schedueled is slighly more flexible in
        /// terms of runtime.
        /// </summary>
        int DesiredStartTimeTolerance { get; }

        /// <summary>
        /// Forces a worker to run immediately on service start.
        /// </summary>
        bool ForceRunOnServiceStartup { get; }

        /// <summary>
        /// Flags that the UI updated settings in a way that requires a prematurely performed worker run to refelct the changes.
        /// </summary>
        bool ChangesMadeToConfiguration { get; set; }

        /// <summary>
        /// Fetches the current worker settings from the database.
        /// </summary>
        WorkerSettingsValue Settings { get; set; }

        #region Intitialisation
        /// <summary>
        /// Loads the worker settings specified by the Key property and calculates the next update time.
        /// </summary>
        void LoadSettingsFromDatabase();

        /// <summary>
        /// Run when the service is started before scheduled or on demand operations. Suitable for short initialisation
        /// tasks to ensure the worker service is ready to run on demand.
        /// </summary>
        void Initialise();

        /// <summary>
        /// Run as soon as possible after the service is started. Suitable to large operations that ought to occur
        /// immediately server start.
        /// </summary>
        void FirstRun();

        /// <summary>
        /// Used to write default values to the database. These can be updated by accessing <see cref="ScheduledWorkersList"/>
        /// and setting <see cref="WorkerSettingsValue.Frequency"/> and <see cref="WorkerSettingsValue.NextUpdate"/>.
        /// </summary>
        void SaveDefaults();
        #endregion
    }
}
