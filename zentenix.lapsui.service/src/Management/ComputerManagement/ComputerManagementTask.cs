/*
 * Defines the common base for remote computer management tasks and a registry of their concrete
 * types. On first use, the registry finds every concrete subclass by reflection and stores its
 * metadata in a shared static cache guarded by one lock. Callers use the cache to list tasks
 * filtered by configuration and permissions, to create a task from its GUID, and to serialize or
 * deserialize tasks with the DataContractSerializer. A subclass fills in the form hooks, runs its
 * work in RunTask, and reports results through Result, ResultMessage and the HistoryLogInsert
 * event, which SendHistoryLogMsg raises.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system.Localization;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.log;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db;

namespace zentenix.lapsui.service.Management.ComputerManagement
{
    [DataContract(Name = "ComputerManagementTask")]
    internal abstract class ComputerManagementTask
    {
        /// <summary>
        /// Filled once by refreshTypeCache and never rebuilt afterwards. Every static accessor
        /// checks it for null under _taskCacheLock before reading it.
        /// </summary>
        private static List<CMTInfo> _taskCache = null;
        private static readonly object _taskCacheLock = new object();

        public delegate void HistoryLogInsertHandler(HistoryAction action, long userId, string message, params string[] p);
        /// <summary>
        /// Raised only through SendHistoryLogMsg. If no handler is attached, history messages from
        /// the task are dropped.
        /// </summary>
        public event HistoryLogInsertHandler HistoryLogInsert;

        [DataMember]
        public DateTime TimeRequested { get; private set; }
        [DataMember]
        public string Hostname { get; private set; }
        [DataMember]
        public string ComputerGUID { get; private set; }
        [DataMember]
        public long ContainerID { get; private set; }
        [DataMember]
        public long UserID { get; private set; }

        [DataMember]
        public ComputerManagementTaskResult Result { get; protected set; }
        [DataMember(IsRequired = false)]
        public string ResultMessage { get; protected set; }

        public abstract string NameString { get; }
        public abstract string DescriptionString { get; }
        public abstract string SettingsString { get; }
        public abstract string GUID { get; }
        public abstract LineAwesomeIcon Icon { get; }
        public abstract ContainerPermission RequiredPermission { get; }
        public abstract bool RequiresConfirmation { get; }

        /// <summary>
        /// Holds a snapshot of one task type's metadata, taken from a temporary instance, so
        /// listing tasks does not create a new object per request.
        /// </summary>
        public class CMTInfo
        {
            public Type ObjectType { get; set; }
            public string NameString { get; set; }
            public string DescriptionString { get; set; }
            public string SettingsString { get; set; }
            public string GUID { get; set; }
            public LineAwesomeIcon Icon { get; set; }
            public ContainerPermission RequiredPermissions { get; set; }
        }

        /// <summary>
        /// Used by reflection in refreshTypeCache and GetByGUID to read metadata. All request
        /// fields stay at their defaults, and Result stays at the enum's default value.
        /// </summary>
        public ComputerManagementTask()
        { }

        /// <summary>
        /// Stamps the request time in UTC and marks the task as Queued with no message, so
        /// GetStatus falls back to the localized Queued text until the task runs.
        /// </summary>
        public ComputerManagementTask(string hostname, string computerGuid, long containerId, long userId)
        {
            TimeRequested = DateTime.UtcNow;
            ComputerGUID = computerGuid;
            ContainerID = containerId;
            Hostname = hostname;
            UserID = userId;
            Result = ComputerManagementTaskResult.Queued;
            ResultMessage = null;
        }

        public abstract void RunTask();

        /// <summary>
        /// Equality uses only ComputerGUID, Hostname and UserID. Two tasks of different concrete
        /// types, containers or request times compare equal when those three values match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is ComputerManagementTask objTask))
                return false;

            return
                ComputerGUID == objTask.ComputerGUID &&
                Hostname == objTask.Hostname &&
                UserID == objTask.UserID;
        }

        /// <summary>
        /// XORs the hashes of the same three fields that Equals compares, so equal tasks get equal
        /// hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return
                ComputerGUID.GetHashCode() ^
                Hostname.GetHashCode() ^
                UserID.GetHashCode();
        }

        /// <summary>
        /// TimeRequested is UTC, so the HH:mm:ss shown is UTC time of day.
        /// </summary>
        public override string ToString()
        {
            return string.Format
            (
                "{0} (Time: {1:HH:mm:ss}, GUID: {2}, HN: {3}, User: {4}, Result: {5})",
                GetType().Name, TimeRequested, ComputerGUID, Hostname, UserID, Result
            );
        }

        protected void SendHistoryLogMsg(HistoryAction action, long userId, string message, params string[] p)
        {
            HistoryLogInsert?.Invoke(action, userId, message, p);
        }

        /// <summary>
        /// Subclasses override this to write extra form fields into builder.HTMLContent. The base
        /// version adds nothing.
        /// </summary>
        public virtual void GetAdditionalFormInputs(ResourceBuilder builder)
        {
        }

        /// <summary>
        /// Subclasses override this to read the values posted from the fields they added. The base
        /// version reads nothing.
        /// </summary>
        public virtual void ProcessFormInputs(ResourceBuilder builder)
        {
        }

        /// <summary>
        /// A non-blank ResultMessage always takes priority over the generic localized text for
        /// Result. Any Result value without its own case maps to the generic error string.
        /// </summary>
        public virtual string GetStatus(Language language)
        {
            if (!string.IsNullOrWhiteSpace(ResultMessage))
                return ResultMessage;

            switch (Result)
            {
                case ComputerManagementTaskResult.Queued: return language.GetString("computerManagement_Queued");
                case ComputerManagementTaskResult.InProgress: return language.GetString("computerManagement_InProgress");
                case ComputerManagementTaskResult.Failed: return language.GetString("computerManagement_Failed");
                case ComputerManagementTaskResult.Exception: return language.GetString("computerManagement_Exception");
                case ComputerManagementTaskResult.Success: return language.GetString("computerManagement_Success");
                default: return language.GetString("error_AnErrorOccurred");
            }
        }

        /// <summary>
        /// Scans only the executing assembly. Each concrete subclass must have a public
        /// parameterless constructor, because Activator.CreateInstance is called on it to read the
        /// abstract metadata properties. Callers already hold _taskCacheLock; C# lock is re-entrant
        /// on the same thread, so locking again here does not deadlock.
        /// </summary>
        private static void refreshTypeCache()
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                {
                    Type[] taskTypes = Assembly.GetExecutingAssembly().GetTypes().Where
                    (
                        type => (type.IsSubclassOf(typeof(ComputerManagementTask)) && !type.IsAbstract)
                    ).ToArray();
                    _taskCache = new List<CMTInfo>();

                    foreach (Type taskType in taskTypes)
                    {
                        ComputerManagementTask tempTask = (ComputerManagementTask)Activator.CreateInstance(taskType);
                        _taskCache.Add(new CMTInfo
                        {
                            ObjectType = taskType,
                            NameString = tempTask.NameString,
                            DescriptionString = tempTask.DescriptionString,
                            SettingsString = tempTask.SettingsString,
                            GUID = tempTask.GUID,
                            Icon = tempTask.Icon,
                            RequiredPermissions = tempTask.RequiredPermission
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list sorted by the NameString key itself, not by translated text, so
        /// callers can't change the cached list.
        /// </summary>
        public static IReadOnlyList<CMTInfo> GetAllTasks()
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                return _taskCache.OrderBy(t => t.NameString).ToList();
            }
        }

        /// <summary>
        /// Treats an admin as holding exactly these four permission flags. A task that requires any
        /// other flag is left out.
        /// </summary>
        public static IReadOnlyList<CMTInfo> GetAllEnabledTasksForAdmin()
        {
            return GetAllEnabledTasksForUser
            (
                ContainerPermission.Ping | ContainerPermission.GPUpdate | ContainerPermission.Restart | ContainerPermission.Shutdown
            );
        }

        /// <summary>
        /// A task is included only when its GUID is a key in the configured enabled-task dictionary
        /// and the user holds every required flag. Only the key's presence is checked; the bool
        /// value is not read. Example: a user with Ping|Restart and a task requiring Shutdown gives
        /// (Ping|Restart) &amp; Shutdown = 0, which is not Shutdown, so the task is skipped. A task
        /// that requires no flags passes for every user.
        /// </summary>
        public static IReadOnlyList<CMTInfo> GetAllEnabledTasksForUser(ContainerPermission userPermissions)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                Dictionary<string, bool> enabledTasks = zentenix.lapsui.configuration.ComputerManagement.AllEnabledTasks();
                List<CMTInfo> cmtsToAdd = new List<CMTInfo>();

                foreach (CMTInfo cmt in _taskCache)
                {
                    if (enabledTasks.ContainsKey(cmt.GUID) &&
                        (userPermissions & cmt.RequiredPermissions) == cmt.RequiredPermissions)
                        cmtsToAdd.Add(cmt);
                }

                return cmtsToAdd.OrderBy(t => t.NameString).ToList();
            }
        }

        /// <summary>
        /// Returns a task built with the parameterless constructor, with no host or user set,
        /// suitable for metadata and form building. Returns null for an unknown GUID.
        /// </summary>
        public static ComputerManagementTask GetByGUID(string taskTypeId)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                CMTInfo task = _taskCache.Where(t => t.GUID == taskTypeId).FirstOrDefault();
                if (task == null)
                    return null;

                return (ComputerManagementTask)Activator.CreateInstance(task.ObjectType);
            }
        }

        /// <summary>
        /// Creates the task through the subclass's four-argument constructor, so the request time
        /// is stamped and the task starts Queued. Each subclass must declare a constructor matching
        /// these argument types, or Activator throws.
        /// </summary>
        public static ComputerManagementTask GetByGUID(string taskTypeId,
            string hostname, string computerGuid, long containerId, long userId)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                CMTInfo task = _taskCache.Where(t => t.GUID == taskTypeId).FirstOrDefault();
                if (task == null)
                    return null;

                return (ComputerManagementTask)Activator.CreateInstance
                (
                    task.ObjectType,
                    hostname, computerGuid, containerId, userId
                );
            }
        }

        /// <summary>
        /// Looks up the type in the cache, then reads GUID from a new instance rather than from the
        /// cached CMTInfo. Returns null for a type that isn't a registered concrete subclass.
        /// </summary>
        public static string GetGUIDByType(Type taskType)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                CMTInfo task = _taskCache.Where(t => t.ObjectType == taskType).FirstOrDefault();
                if (task == null)
                    return null;

                ComputerManagementTask newTask = (ComputerManagementTask)Activator.CreateInstance(task.ObjectType);
                if (newTask == null)
                    return null;

                return newTask.GUID;
            }
        }

        /// <summary>
        /// Same lookup as GetGUIDByType, keyed on the runtime type of thisTask. thisTask must not
        /// be null.
        /// </summary>
        public static string GetGUID(ComputerManagementTask thisTask)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                CMTInfo task = _taskCache.Where(t => t.ObjectType == thisTask.GetType()).FirstOrDefault();
                if (task == null)
                    return null;

                ComputerManagementTask newTask = (ComputerManagementTask)Activator.CreateInstance(task.ObjectType);
                if (newTask == null)
                    return null;

                return newTask.GUID;
            }
        }

        /// <summary>
        /// Passes every cached concrete type as a known type. This lets a serializer declared for
        /// the abstract base write the subclass's own data members. Returns null when no task types
        /// exist, when the output is blank, or when serialization throws; the result is the UTF-8
        /// XML text.
        /// </summary>
        public string Serialize()
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                if (_taskCache == null || _taskCache.Count == 0)
                {
                    Log.Write("No Computer Management Task Types found.", LogCat.FILE);
                    return null;
                }

                try
                {
                    string result = null;

                    using (MemoryStream stream = new MemoryStream())
                    {
                        DataContractSerializer serializer = new DataContractSerializer(typeof(ComputerManagementTask),
                            _taskCache.Select(t => t.ObjectType));
                        serializer.WriteObject(stream, this);

                        stream.Seek(0, SeekOrigin.Begin);
                        result = Encoding.UTF8.GetString(stream.ToArray());
                    }

                    if (string.IsNullOrWhiteSpace(result))
                    {
                        Log.Write("Failed to serialize data: {0}", LogCat.FILE, this);
                        return null;
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception serializing Computer Management Task.", ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Uses the same known-type list as Serialize, so only XML for a registered subclass can be
        /// read back. Returns null on any exception; taskData is expected to be the UTF-8 text
        /// produced by Serialize.
        /// </summary>
        public static ComputerManagementTask DeSerialize(string taskData)
        {
            lock (_taskCacheLock)
            {
                if (_taskCache == null)
                    refreshTypeCache();

                if (_taskCache == null || _taskCache.Count == 0)
                {
                    Log.Write("No Computer Management Task Types found.", LogCat.FILE);
                    return null;
                }

                try
                {
                    ComputerManagementTask result = null;

                    using (MemoryStream stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(taskData)))
                    {
                        DataContractSerializer serializer =
                            new DataContractSerializer(typeof(ComputerManagementTask), _taskCache.Select(t => t.ObjectType));
                        result = (ComputerManagementTask)serializer.ReadObject(stream);
                    }

                    return result;
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception deserializing Computer Management Task.", ex);
                    return null;
                }
            }
        }
    }
}
