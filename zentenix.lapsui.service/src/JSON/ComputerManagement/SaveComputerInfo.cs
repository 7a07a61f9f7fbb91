/*
 * Updates the description of a computer in the directory from a posted form. Authorized checks
 * that container and computer GUIDs were posted. It then requires the user to be an administrator
 * or to hold WriteComputerInfo on the container, and logs a security event on denial. Only after
 * that does ProcessPostAuthInputs read and normalize the description. LoadData then writes that
 * description to the computer found under the container and records the change in the history log.
 */
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.system.ExtensionMethods;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service;
using System;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.ComputerManagement
{
    [DResource("savecompinfo.json")]
    [DataContract]
    class SaveComputerInfo : DynamicJSONResourceEx
    {
        private string computerGuid;
        private string containerGuid;
        /// <summary>
        /// The normalized description, or null when the posted text is blank; LoadData assigns that
        /// null to the computer's description as is.
        /// </summary>
        private string description;

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // The container GUID comes from "c" and the computer GUID from "d", both limited to
            // letters, digits, dashes and underscores.
            this.containerGuid = Builder.RequestData.GetString("c", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
            this.computerGuid = Builder.RequestData.GetString("d", null, http.Request.PostDataType.Post, FilterType.NullOrAlphanumericDashUnderscore, FilterFlags.None);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(this.containerGuid))
            {
                Log.Write("Save computer info requested without computer container information.", LogCat.Info);

                return false;
            }

            if (string.IsNullOrWhiteSpace(this.computerGuid))
            {
                Log.Write("Save computer info requested without computer information.", LogCat.Info);

                return false;
            }

            // Administrators skip the container permission lookup entirely.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) == LAPSDB.ActiveDirectory.User.UserSetting.EditSettings)
            {
                return true;
            }
            else
            {
                // Permissions are looked up by container GUID before the container itself is
                // loaded, and the WriteComputerInfo bit must be set.
                int dirPri = (int)LAPSDB.Links.UserContainer.GetUserPermissionsByContainerGuid(UserObject.UserID, this.containerGuid);
                bool sufficient = (dirPri & (int)LAPSDB.Links.ContainerPermission.WriteComputerInfo) == (int)LAPSDB.Links.ContainerPermission.WriteComputerInfo;

                if (sufficient == true)
                {
                    // Allow
                    return true;
                }
                else
                {
                    // Denials are written to the security history with the raw computer and
                    // container GUIDs, since no names have been looked up at this point.
                    LAPSDB.History.HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Event_DenyWriteComp"), this.computerGuid, this.containerGuid);
                    return false;
                }
            }
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // The description is read only after authorization has succeeded.
            this.description = Builder.RequestData.GetString("cinfo-desc", null, http.Request.PostDataType.Post, FilterType.NullOrGeneralChars, FilterFlags.None);

            if (string.IsNullOrWhiteSpace(this.description))
            {
                this.description = null;
            }
            else
            {
                // Line breaks are removed before HTML encoding. The length cap is applied to the
                // encoded text, so one character such as "&" counts as five ("&amp;").
                this.description = this.description.Replace("\r", string.Empty).Replace("\n", string.Empty).HTMLEncode();

                // For example, 1100 encoded characters are cut to the first 1024.
                if (this.description.Length > 1024)
                {
                    this.description = this.description.Substring(0, 1024);
                }
            }
        }

        protected override void LoadData()
        {
            try
            {
                ADContainer container = new ADContainer();
                // The container is loaded here because Authorized used only its GUID.
                if (!container.LoadByGUID(this.containerGuid))
                {
                    this.Message = Builder.GetLanguageString("saveComputerInfo_Error_ContainerNotFound");
                    return;
                }

                // The computer is searched for under the container's distinguished name, so a GUID
                // outside that container gives the not-found message.
                DomainComputer domainComputer = DomainComputer.GetComputerFullDetailsByGUID(this.computerGuid, container.DistinguishedName, configuration.ActiveDirectory.DomainComputerQueryConfig(true));
                if (domainComputer == null)
                {
                    this.Message = Builder.GetLanguageString("saveComputerInfo_Error_ComputerNotFound");
                    return;
                }

                domainComputer.Description = this.description;

                // History is written only when SaveComputerProperties returns true, and the entry
                // carries the computer's distinguished name.
                if (domainComputer.SaveComputerProperties(configuration.ActiveDirectory.DomainComputerQueryConfig(true)))
                {
                    this.Result = true;
                    this.Message = Builder.GetLanguageString("saveComputerInfo_Success");
                    HistoryLog.Insert(HistoryAction.SaveComputerInfo, this.UserObject.UserID, Builder.GetLanguageString("historyLog_Event_EditComputer"), domainComputer.DistinguishedName);
                }
                else
                {
                    this.Message = Builder.GetLanguageString("saveComputerInfo_Error_Failed");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookups or the save is logged, and its message is shown
                // to the user inside the error string.
                Log.WriteException("Error saving computer information.", ex);
                this.Message = string.Format(Builder.GetLanguageString("saveComputerInfo_Error_Exception"), ex.Message);
            }
        }
    }
}
