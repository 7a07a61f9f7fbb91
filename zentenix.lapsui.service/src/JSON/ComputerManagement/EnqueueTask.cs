/*
 * Queues a computer management task for one computer in a directory container, in response to a
 * posted JSON request. The request supplies a task type, a container GUID and a computer GUID.
 * Authorized does most of the work: it resolves the container, looks up the computer's hostname
 * under that container, builds the task, checks that the task is enabled, and for
 * non-administrators checks that they hold every permission the task needs. LoadData uses the
 * container, hostname and task that Authorized stores, so it depends on Authorized having returned
 * true. LoadData reads task-specific form fields, hands the task to the worker queue, picks a
 * normal or heavy-load message from the queue size and writes a history entry.
 */
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Management;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Management;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using System.DirectoryServices;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.ComputerManagement
{
    [DResource("compman-enqueue.json")]
    [DataContract]
    class EnqueueTask : DynamicJSONResourceEx
    {
        /// <summary>
        /// Task type identifier from "type"; ComputerManagementTask.GetByGUID matches it against
        /// task GUIDs.
        /// </summary>
        private string TaskTypeID;
        private string computerGuid;
        private string containerGuid;

        /// <summary>
        /// Set by the directory lookup in Authorized, then used in messages and history entries in
        /// LoadData.
        /// </summary>
        private string computerHostname;

        private ADContainer container;
        private ComputerManagementTask taskToRun;

        /// <summary>
        /// Pending plus active task count at or above which the user is told the queue is heavily
        /// loaded. A count of 100 gives the heavy-load message; 99 gives the normal one.
        /// </summary>
        private const int HEAVY_LOAD_BOUNDARY = 100;

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // Each value is filtered to null or to letters, digits, dashes and underscores. A
            // missing field leaves null, which Authorized rejects.
            this.TaskTypeID = Builder.RequestData.GetString("type", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
            this.containerGuid = Builder.RequestData.GetString("container", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
            this.computerGuid = Builder.RequestData.GetString("guid", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            // The three missing-input checks only log and return false, without setting Title or
            // Message.
            if (string.IsNullOrWhiteSpace(this.containerGuid))
            {
                Log.Write("Computer Management Task requested without computer container information.", LogCat.Info);

                return false;
            }

            if (string.IsNullOrWhiteSpace(this.computerGuid))
            {
                Log.Write("Computer Management Task requested without computer information.", LogCat.Info);

                return false;
            }

            if (string.IsNullOrWhiteSpace(this.TaskTypeID))
            {
                Log.Write("Computer Management Task requested without Task ID.", LogCat.Info);

                return false;
            }

            // Gather and sanity check all data

            this.container = new ADContainer();
            if (!container.LoadByGUID(this.containerGuid))
            {
                this.Title = Builder.GetLanguageString("computerManagement_Error");
                this.Message = Builder.GetLanguageString("computerManagement_ContainerNotFound");

                return false;
            }

            this.computerHostname = null;
            string computerDescription = null;

            // The computer is searched for under the container's distinguished name, so a computer
            // GUID from outside that container is reported as not found.
            if (!DomainComputer.GetComputerDetailsByGUID(this.computerGuid, container.DistinguishedName, out this.computerHostname, out computerDescription, configuration.ActiveDirectory.DomainComputerQueryConfig(true)))
            {
                Title = Builder.GetLanguageString("computerManagement_Error");
                Message = Builder.GetLanguageString("computerManagement_ComputerNotFound");

                return false;
            }

            this.taskToRun = ComputerManagementTask.GetByGUID(this.TaskTypeID, this.computerHostname, this.computerGuid, container.ContainerID, UserObject.UserID);

            // A task with a blank GUID is treated the same as no task; the GUID is also the key
            // for the enabled check below.
            if (this.taskToRun == null || string.IsNullOrWhiteSpace(this.taskToRun.GUID))
            {
                Title = Builder.GetLanguageString("computerManagement_Error");
                Message = Builder.GetLanguageString("computerManagement_TaskTypeNotFound");

                return false;
            }

            // Check that the task is not disabled
            if (configuration.ComputerManagement.TaskIsEnabled(taskToRun.GUID) == false)
            {
                Title = Builder.GetLanguageString("computerManagement_Error");
                Message = Builder.GetLanguageString("computerManagement_TaskTypeNotEnabled");

                return false;
            }

            // Non-administrators must hold every bit of the task's RequiredPermission on the
            // container. Holding only some of them is a denial, which is also written to the
            // security history.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) != LAPSDB.ActiveDirectory.User.UserSetting.EditSettings)
            {
                LAPSDB.Links.ContainerPermission permsHeld = LAPSDB.Links.UserContainer.GetUserPermissionsByContainer(UserObject.UserID, container.ContainerID);

                if ((permsHeld & taskToRun.RequiredPermission) != taskToRun.RequiredPermission)
                {
                    Title = Builder.GetLanguageString("label_PermissionDenied");
                    Message = Builder.GetLanguageString("computerManagement_TaskPermissionDenied");

                    LAPSDB.History.HistoryLog.Security(Builder.Session.UserID, this.Builder.GetLanguageString("historyLog_Event_CMDenied"), Builder.GetLanguageString(taskToRun.NameString), this.computerHostname, container.DistinguishedNameToPath());

                    return false;
                }
            }

            return true;
        }

        protected override void LoadData()
        {
            // Task-specific form fields are read into the task before it is queued.
            this.taskToRun.ProcessFormInputs(Builder);

            // When the worker refuses the task, Result stays false and no history entry is
            // written.
            if (ComputerManagementWorker.AddTask(this.taskToRun) == false)
            {
                this.Title = Builder.GetLanguageString("computerManagement_Result_NotQueued");
                this.Message = string.Format(Builder.GetLanguageString("computerManagement_NotQueued"), this.computerHostname);
                return;
            }

            this.Result = true;

            // If this task is the first in several hundred tasks, inform the user that the job is now enqueued and the tasks may not complete immediately.

            this.Title = Builder.GetLanguageString("computerManagement_Result_Pending");

            // The count is taken after AddTask has accepted the task and only chooses the wording;
            // the task is queued either way.
            if (ComputerManagementData.GetPendingAndActiveCount() >= HEAVY_LOAD_BOUNDARY)
            {
                this.Message = string.Format(Builder.GetLanguageString("computerManagement_Enqueued_HeavyLoad"), this.computerHostname);
            }
            else
            {
                this.Message = string.Format(Builder.GetLanguageString("computerManagement_Enqueued"), this.computerHostname);
            }

            // History is recorded only for tasks that the worker accepted.
            HistoryLog.Insert(HistoryAction.ComputerManagement, Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_CMQueued"), Builder.GetLanguageString(taskToRun.NameString), this.computerHostname, container.DistinguishedNameToPath());
        }
    }
}
