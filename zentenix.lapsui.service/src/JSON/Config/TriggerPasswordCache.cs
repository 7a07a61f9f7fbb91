/*
 * Queues an on-demand run of the password cache worker for administrators. Each call builds a new
 * worker flagged as a manual refresh and checks whether one of its type is already queued. It then
 * either reports that a run is in progress or adds the worker to the on-demand queue. Both
 * outcomes set Result to true with a localised message.
 */
using System;
using System.Runtime.Serialization;
using zentenix.lapsui.db.Management;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.email;
using zentenix.lapsui.service.Management.Workers;
using zentenix.lapsui.service.Management;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.log;

namespace zentenix.lapsui.service.JSON.Config
{
    // Get /api/v1/config/trigger-password-cache.json

    [DResourceAttr("trigger-password-cache.json", 2, 1)]
    [DataContract]
    internal class TriggerPasswordCache : DynamicJSONResourceEx
    {
        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if ((base.UserObject.Settings & zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator) != zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting.Administrator)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            // Starts as false so that an exception in the block below leaves the request reported
            // as failed.
            base.Result = false;

            try
            {
                zentenix.lapsui.service.Management.Workers.PasswordCache task = new zentenix.lapsui.service.Management.Workers.PasswordCache();
                // The worker is configured before the queue check so the check and any enqueue see
                // the same manual-refresh task.
                task.ManualRefresh = true;

                task.ForceRun();
                
                // ensure that we haven't already queued up a task of this type
                if (OnDemandWorkerManager.WorkerIsInQueue(task, true) == true)
                {
                    // Return early - we've already asked for an update...
                    base.Result = true;
                    base.Message = base.Builder.GetLanguageString("settings_Site_Password_Cache_Schedule_Running");
                    return;
                }

                // Add this task to the queue!
                OnDemandWorkerManager.AddOnDemandTask(task);

                base.Result = true;
                base.Message = base.Builder.GetLanguageString("settings_Site_Password_Cache_Schedule_Scheduled");
            }
            catch (Exception ex)
            {
                // The raw exception text becomes the response message, and Result keeps the false
                // value set at the start.
                base.Message = ex.Message;
            }
        }
    }
}
