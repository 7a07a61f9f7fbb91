using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Management;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.activedirectory.Computers;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.ComputerManagement
{
    /// <summary>
    /// Returns one entry per completed management task record, filtered by task type and computer
    /// GUIDs, for polling by the front-end.
    /// </summary>
    [DResource("compman-results.json")]
    [DataContract]
    class GetResults : DynamicJSONResourceEx
    {
        [DataContract]
        public struct ComputerItemResult
        {
            [DataMember]
            public string GUID { get; set; }
            [DataMember]
            public bool Result { get; set; }
            [DataMember]
            public string Status { get; set; }
        }

        [DataMember]
        public List<ComputerItemResult> Items;

        string TaskTypeID;
        string[] ComputerGuids;

        /// <summary>
        /// Type and computer filters are read before authorisation, so any authenticated user can
        /// send them; both may be null, which is passed on to the data layer unchanged.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            this.TaskTypeID = Builder.RequestData.GetString("type", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
            this.ComputerGuids = Builder.RequestData.GetArray("computers", http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            return true;
        }

        protected override void LoadData()
        {
            IReadOnlyList<ComputerManagementData> mdRecords = null;

            // Users with the ComputerManagement setting flag see every user's completed tasks;
            // everyone else sees only tasks recorded against their own user ID.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) > 0)
            {
                // Fetch admin models
                mdRecords = ComputerManagementData.GetForAdmin(ComputerManagementData.ComputerManagementTaskStatus.Completed, this.TaskTypeID, this.ComputerGuids);
            }
            else
            {
                // Fetch user models
                mdRecords = ComputerManagementData.GetForUser(UserObject.UserID, ComputerManagementData.ComputerManagementTaskStatus.Completed, this.TaskTypeID, this.ComputerGuids);
            }

            // If status returned from the model is active, that should tell the front-end to refresh in teh near future.
            // Otherwise, the model needs to provide a success message and a failure message to the front-end to display.

            // There will be one result per row, depending on the filters presented. That will mean one entry per computer.
            // Each entry will report:
            // (1) Computer name/guid,
            // (2) Progress of the last job (if active),
            // (3) Result (if not active so that the reporting may stop).
            if (mdRecords == null || mdRecords.Count == 0)
            {
                // An empty result set still reports success, with a "no results" message and Items
                // left null rather than an empty list.
                this.Result = true;
                this.Message = Builder.GetLanguageString("label_NoResultsFound");

                return;
            }
            Items = new List<ComputerItemResult>();

            foreach (ComputerManagementData mdRecord in mdRecords)
            {
                ComputerManagementTask cmTask = ComputerManagementTask.DeSerialize(mdRecord.TaskData);

                ComputerItemResult newItem = new ComputerItemResult();

                // Each entry carries the GUID stored in the deserialized task data, not one taken
                // from the request filter.
                newItem.GUID = cmTask.ComputerGUID;
                newItem.Status = cmTask.GetStatus(Builder.Session.Language);

                // Result stays false for every outcome other than Success, so the front-end cannot
                // tell failure from any other non-success state by this flag alone.
                if (cmTask.Result == ComputerManagementTaskResult.Success)
                {
                    newItem.Result = true;
                }

                Items.Add(newItem);
            }

            this.Result = true;
            this.Message = "OK";
        }
    }
}
