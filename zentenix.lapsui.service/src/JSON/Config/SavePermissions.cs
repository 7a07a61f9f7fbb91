/*
 * Saves per-user permissions for one Active Directory container from a posted form, optionally
 * applying them to child containers. The container id, the child flag and one user-id array per
 * permission are read from the request into fields. LoadData then runs: it either clears every
 * permission or merges the arrays into one combined flag value per user. It checks that password
 * rights come with a read/write holder, stores the result through UserContainer and writes a
 * history entry on success.
 */
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;
using zentenix.resourcemanager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace zentenix.lapsui.service.JSON.Config
{
    [DResourceAttr("save-permissions.json", 1, 1)]
    [DataContract()]
    class SavePermissions : DynamicJSONResourceEx
    {

        /// <summary>
        /// Id of the container being edited, taken from request field "c".
        /// </summary>
        long containerId;
        /// <summary>
        /// True only when "perm-replace-child" equals 1, in which case the same permissions go to
        /// child containers.
        /// </summary>
        bool applyToChildren;

        /// <summary>
        /// Holds one user-id array per permission, but only for permissions that have a non-blank
        /// form field id.
        /// </summary>
        Dictionary<ContainerPermission, long[]> permissionUsers = new Dictionary<ContainerPermission, long[]>();

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();

            containerId = Builder.RequestData.GetInt64("c");
            applyToChildren = Builder.RequestData.GetInt16("perm-replace-child") == 1;

            // Each enum value is checked once; the ContainsKey test keeps enum members that share
            // a value from adding a duplicate key.
            foreach (ContainerPermission perm in Enum.GetValues(typeof(ContainerPermission)))
            {
                string uniqueId = UserContainer.PermissionUniqueID(perm);
                if (!string.IsNullOrWhiteSpace(uniqueId) && !permissionUsers.ContainsKey(perm))
                {
                    permissionUsers.Add(perm, Builder.RequestData.GetIntArray(uniqueId, forLoop: true));
                }
            }

        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }
            // Both the base check and the ComputerContainers settings flag must pass.
            if ((UserObject.Settings & SettingsTypes.ComputerContainers) != SettingsTypes.ComputerContainers)
                return false;

            return true;
        }

        protected override void LoadData()
        {
            // Set to false first so that every early return reports failure.
            Result = false;

            ADContainer container = new ADContainer();
            if (!container.LoadByID(containerId))
            {
                Message = Builder.GetLanguageString("label_ContainerNotFound");
                return;
            }

            // With no permission fields at all, the container's permissions are cleared by passing
            // null rather than an empty map.
            if (permissionUsers.Count == 0)
            {
                Log.Write("Removing all user permissions from container {0}.", LogCat.DEBUG, containerId);
                if (UserContainer.UpdatePermissions(containerId, applyToChildren, null))
                {
                    Result = true;
                    HistoryLog.ModifyConfig(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_Config_RemovedAllPermissions", true), new object[] { container.DistinguishedNameToPath() });
                }
                else
                {
                    Message = Builder.GetLanguageString("settings_Permissions_JSON_Failed");
                }
                return;
            }

            // Maps each user id to the OR of every permission they were listed under.
            Dictionary<long, ContainerPermission> newperms = new Dictionary<long, ContainerPermission>();
            // These two flags are checked across all users, not per user.
            bool requiresReadWrite = false;
            bool hasReadWrite = false;
            foreach (KeyValuePair<ContainerPermission, long[]> kvp in permissionUsers)
            {
                if (kvp.Value != null && kvp.Value.Length > 0)
                {
                    // For an allow or deny pair, this holds the opposite flag, which is stripped
                    // from a user who already has an entry.
                    ContainerPermission explicitDeny = ContainerPermission.Clear;
                    switch (kvp.Key)
                    {
                        case ContainerPermission.DenyViewPassword:
                            explicitDeny = ContainerPermission.ViewPassword;
                            break;
                        case ContainerPermission.DenyResetPassword:
                            explicitDeny = ContainerPermission.ResetPassword;
                            break;
                        case ContainerPermission.ViewPassword:
                            explicitDeny = ContainerPermission.DenyViewPassword;
                            requiresReadWrite = true;
                            break;
                        case ContainerPermission.ResetPassword:
                            explicitDeny = ContainerPermission.DenyResetPassword;
                            requiresReadWrite = true;
                            break;
                        case ContainerPermission.ReadWrite:
                            hasReadWrite = true;
                            break;
                    }
                    foreach (long userId in kvp.Value)
                    {
                        InsertOrUpdate(newperms, userId, kvp.Key, explicitDeny);
                    }
                }
            }

            // If anyone gets view or reset password rights, at least one user must hold ReadWrite,
            // or nothing is saved.
            if (requiresReadWrite && !hasReadWrite)
            {
                Message = Builder.GetLanguageString("settings_Permissions_JSON_AuthUserRequired");
                return;
            }

            if (UserContainer.UpdatePermissions(containerId, applyToChildren, newperms))
            {
                Message = Builder.GetLanguageString("settings_Permissions_JSON_Success");
                Result = true;
                HistoryLog.ModifyConfig(Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_Config_SavedContainerPermissions", true), new object[] { container.DistinguishedNameToPath(), applyToChildren });
            }
            else
            {
                Message = Builder.GetLanguageString("settings_Permissions_JSON_Failed");
            }
        }

        /// <summary>
        /// Merges one permission into a user's entry. For example, user 5 listed under ViewPassword
        /// and then DenyViewPassword ends with DenyViewPassword only: the OR adds the deny flag and
        /// the AND-NOT removes ViewPassword. Whichever of a pair is merged later wins.
        /// </summary>
        private void InsertOrUpdate(Dictionary<long, ContainerPermission> perArray, long userId, ContainerPermission permission, ContainerPermission antipermission = ContainerPermission.Clear)
        {
            if (perArray.ContainsKey(userId))
            {
                perArray[userId] |= permission;
                if (antipermission != ContainerPermission.Clear)
                {
                    perArray[userId] &= ~antipermission;
                }
            }
            else
            {
                // A new entry has nothing to strip, so the opposite flag is ignored here.
                perArray.Add(userId, permission);
            }
        }
    }
}
