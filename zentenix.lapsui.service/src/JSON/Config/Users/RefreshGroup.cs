/*
 * Starts a refresh of group membership records for administrators, either for all groups or for
 * one stored group chosen by ID. A posted "g" of zero or less triggers a background refresh of
 * every group and writes a history entry. A positive ID loads that record, checks that it is
 * flagged as a group, and runs a membership check against the directory. RefreshNow then tells the
 * client whether that check already finished or was queued.
 */
using zentenix.http;
using zentenix.activedirectory;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.Management.Users;
using zentenix.lapsui.service.Management;
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using System;
using System.Runtime.Serialization;
using zentenix.log;
using zentenix.system;

namespace zentenix.lapsui.service.JSON.Config.Users
{
    // Get /api/v1/config/refreshgroups.json

    [DResourceAttr("refreshgroups.json", 2, 1)]
    [DataContract]
    internal class RefreshGroup : DynamicJSONResourceEx
    {
        /// <summary>
        /// Serialized so the client can tell whether to reload now (true) or expect the result
        /// later (false); it is set only in the single-group path.
        /// </summary>
        [DataMember]
        public bool RefreshNow { get; set; }

        /// <summary>
        /// Zero, the default when "g" is missing, selects the refresh of all groups.
        /// </summary>
        private long selectedGroupId = 0;

        public RefreshGroup()
        {
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // A missing or unparsable value yields 0, which means every group is refreshed.
            selectedGroupId = base.Builder.RequestData.GetInt64("g", 0, Request.PostDataType.FORM_URLENCODED);
        }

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
            // Get the query parameters
            DomainQueryConfig queryConfig = zentenix.lapsui.configuration.ActiveDirectory.DomainGroupQueryConfig(true);
            // The query config is loaded before this block but is used only by the single-group
            // check.
            try
            {
                // Any value of 0 or less, including negatives, is treated as a request to refresh
                // all groups.
                if (selectedGroupId <= 0)
                {
                    // Refresh all groups

                    // Trigger the Refresh
                    Management.ManagementWorker.TriggerGroupRefresh(string.Format("Manually initiated by {0}/{1}.", UserObject.Domain, UserObject.Username));

                    // Log...
                    HistoryLog.Information(base.Builder.GetLanguageString("historyLog_Info_FullGroupMembershipRefresh", true));

                    // Return JSON
                    base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_Init");
                    base.Result = true;
                }
                else
                {
                    // Refresh a single group...
                    User group = new User();
                    // When the ID is not found, only the message is set before returning; Result
                    // is not assigned on this path.
                    if (!group.LoadByID(selectedGroupId))
                    {
                        base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_FailedToLoadGroup");
                        return;
                    }

                    // A user record passed by ID is rejected here, so only records with the
                    // IsGroup flag are checked.
                    if ((group.Settings & User.UserSetting.IsGroup) != User.UserSetting.IsGroup)
                    {
                        base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_IDNotAGroup");
                        return;
                    }

                    Log.Write("Checking group '{0}/{1} (manual refresh)'.", LogCat.INFO, group.Domain, group.Username);

                    DBGroupMembershipUpdater groupUpdate = new DBGroupMembershipUpdater();
                    // The check runs here for the loaded group; with queued member checks enabled,
                    // part of the work continues in the queue after this returns.
                    groupUpdate.CheckSingleGroupMembershipFromActiveDirectory(group, queryConfig);

                    // The queued setting decides only the message and RefreshNow; Result is true
                    // either way.
                    if (queryConfig.QueuedGroupMembersCheckEnabled)
                    {
                        base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_Async");
                        base.Result = true;
                        RefreshNow = false;
                    }
                    else
                    {
                        base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_Completed");
                        base.Result = true;
                        RefreshNow = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // The log names either "All Groups" or the numeric ID, matching the branch that
                // threw.
                Log.WriteException("Exception initiating group refresh: '{0}'.", ex, selectedGroupId <= 0? "All Groups" : selectedGroupId.ToString());
                base.Message = base.Builder.GetLanguageString("settings_Users_JSON_RefreshGroup_Exception");
                base.Result = false;
            }
            finally
            {
                queryConfig = null;
            }
        }
    }
}
