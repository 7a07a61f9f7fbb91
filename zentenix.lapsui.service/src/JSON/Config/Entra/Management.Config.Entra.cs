/*
 * Provides two JSON endpoints for Entra tenant configuration, both limited to users who pass base
 * authorization and hold the SecurityAdministrator setting. One deletes the tenant record whose id
 * is posted as "tid". The other starts a group refresh for a tenant or reports on one already
 * under way, and sets Running, Completed, Progress and GroupCount for the client to poll. When the
 * legacy worker system is enabled, the refresh is handed to ManagementWorker. Otherwise an
 * EntraCollectionRefresh keyed by the tenant id is matched against the on-demand worker manager,
 * which is asked to run a new one unless the request only wants status.
 */
using System.Security.Principal;
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.service.Management;
using zentenix.resourcemanager;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.JSON.Config.Entra
{
    /// <summary>
    /// Deletes one Entra tenant by id and reports the outcome only through Result and a localized
    /// Message.
    /// </summary>
    [DResourceAttr(@"delete-entra-tenant-config.json", 2, 1)]
    [System.Runtime.Serialization.DataContract]
    internal class DeleteEntraTenant : DynamicJSONResourceEx
    {

        /// <summary>
        /// Both checks must pass. A user who fails base authorization is rejected before the
        /// SecurityAdministrator flag is read.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.Settings.HasFlag(UserSettings.SecurityAdministrator))
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            // Result starts false, so each early return reports failure unless a later branch sets
            // it.
            base.Result = false;
            // A missing "tid" defaults to -1, so an absent, zero or negative id is rejected with
            // the not-found message and DeleteTenant is never called.
            long tenantID = base.Builder.RequestData.GetInt64("tid", -1, Request.PostDataType.Multipart);
            if (tenantID <= 0)
            {
                base.Message = Builder.GetLanguageString("entraConfig_TenantDelete_TenantNotFound");
                return;
            }

            // DeleteTenant's boolean alone chooses between the success and failure messages, and
            // no exception is caught here.
            if (EntraTenant.DeleteTenant(tenantID))
            {
                base.Result = true;
                base.Message = Builder.GetLanguageString("entraConfig_TenantDelete_Success");
            }
            else
            {
                base.Message = Builder.GetLanguageString("entraConfig_TenantDelete_Failed");
            }
        }
    }

    /// <summary>
    /// Starts or polls a tenant group refresh. Posting status=false asks for a run, and posting
    /// status=true only reports on one that is already running.
    /// </summary>
    [DResourceAttr(@"entra-group-refresh.json", 2, 1)]
    [System.Runtime.Serialization.DataContract]
    internal class EntraGroupRefreshOperation : DynamicJSONResourceEx
    {
        /// <summary>
        /// TenantID and _requestStatusOnly are not data members, so they stay server-side and only
        /// the four flagged properties are serialized.
        /// </summary>
        public long TenantID { get; private set; }
        private bool _requestStatusOnly;
        [System.Runtime.Serialization.DataMember]
        public bool Completed { get; private set; }

        [System.Runtime.Serialization.DataMember]
        public int GroupCount { get; private set; } = -1;

        [System.Runtime.Serialization.DataMember]
        public bool Running { get; private set; }

        /// <summary>
        /// Progress is copied from a running worker's GetProgress, or set to 1 when a newly queued
        /// worker is no longer queued. In every other case it keeps its default of 0.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public double Progress { get; private set; }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.Settings.HasFlag(UserSettings.SecurityAdministrator))
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
        }

        protected override void LoadData()
        {
            // All outputs are reset before the request is read, so a response never shows stale
            // state.
            base.Result = false;
            Running = false;
            Completed = false;
            TenantID = base.Builder.RequestData.GetInt64("tid", -1, Request.PostDataType.Multipart);
            _requestStatusOnly = base.Builder.RequestData.GetBoolean("status", false, Request.PostDataType.Multipart);

            if (TenantID <= 0)
            {
                base.Message = Builder.GetLanguageString("entraConfig_TenantGroupSelect_NoTenant");
                return;
            }

            // Once the tenant id is valid, Result stays true whichever branch follows. Running and
            // Completed tell the client what happened.
            base.Result = true;

            // The legacy path triggers the refresh and reports Completed at once, with no progress
            // or group count.
            if (configuration.Worker.EnableLegacyWorkerSystem)
            {
                ManagementWorker.TriggerEntraTenantGroupRefresh(TenantID);
                Completed = true;
                return;
            }

            // This instance serves both as the lookup key passed to GetRunningWorker and, when
            // nothing matches, as the worker that is queued.
            Management.Workers.EntraCollectionRefresh refresh = new Management.Workers.EntraCollectionRefresh();
            refresh.TenantDBID = TenantID;
            Management.Workers.EntraCollectionRefresh runningWorker = (Management.Workers.EntraCollectionRefresh)OnDemandWorkerManager.GetRunningWorker(refresh);
            if (runningWorker != null)
            {
                Running = true;
                Progress = runningWorker.GetProgress();
                GroupCount = runningWorker.TotalGroupCount;
                return;
            }

            // A status-only poll with no matching running worker is reported as Completed, and no
            // new refresh is started.
            if (_requestStatusOnly)
            {
                Completed = true;
                return;
            }

            // The worker is forced to run and queued, then checked again. If it is still queued
            // the client sees Running, otherwise Completed with Progress 1. For example, one call
            // with status=false followed by polls with status=true returns Running with rising
            // Progress until the worker is gone, then Completed.
            refresh.ForceRun();
            OnDemandWorkerManager.AddOnDemandTask(refresh);
            if (OnDemandWorkerManager.WorkerIsInQueue(refresh, true))
            {
                Running = true;
                return;
            }

            Completed = true;
            Progress = 1;
        }
    }
}
