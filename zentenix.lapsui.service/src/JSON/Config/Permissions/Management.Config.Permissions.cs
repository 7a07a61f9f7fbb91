/*
 * Serves JSON endpoints for container permissions: reading and saving one user's flags on a
 * container, saving a whole container's permission grid, renaming a container's display name, and
 * creating, restoring or deleting permission snapshots. The two advanced per-user endpoints
 * authorize with CanManagedContainerPermissions on the posted container id, which is why they read
 * that id in ProcessPreAuthInputs. Every other endpoint requires the SecurityAdministrator setting
 * and reads its inputs in ProcessPostAuthInputs. LoadData does the work, reports through Result
 * and Message, and writes a history entry on most successful changes. Permissions are
 * ContainerPermission flags merged per user into a dictionary that is handed to
 * UserContainer.UpdatePermissions along with two flags for child containers.
 */
using zentenix.http;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Management;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Principal;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.JSON.Config.Permissions
{
    /// <summary>
    /// Returns the upper-cased names of the single-bit ContainerPermission flags that one user
    /// holds on one container.
    /// </summary>
    internal class AdvancedPermissionsList : DynamicJSONResourceEx
    {
        /// <summary>
        /// Both ids default to 0 when absent. The container id is read before the authorization
        /// check because Authorized depends on it.
        /// </summary>
        private long _containerId;
        private long _userId;

        /// <summary>
        /// This stays null when the user has no permissions on the container, and the response
        /// still succeeds.
        /// </summary>
        [DataMember]
        public List<string> UserPermissions;

        public AdvancedPermissionsList() : base()
        {

        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            _containerId = base.Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Multipart);
            _userId = base.Builder.RequestData.GetInt64("u", 0, Request.PostDataType.Multipart);
        }

        /// <summary>
        /// Access depends on the caller's right to manage this particular container, not on the
        /// SecurityAdministrator setting.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.CanManagedContainerPermissions(_containerId))
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        protected override void LoadData()
        {
            base.Result = false;
            ContainerPermission permission = db.LAPSDB.Links.UserContainer.GetUserPermissionsByContainer(_userId, _containerId);
            // A zero value means no flags are set, so the request succeeds with an empty result
            // and the list is never created.
            if (permission == 0)
            {
                Result = true;
                return;
            }
            UserPermissions = new List<string>();

            // The highest bit to test comes from the largest enum value. For example, if the
            // largest member were 512, Log2 gives 9 and bits 0 through 9 are checked.
            int maxPower = (int)Math.Floor(Math.Log((int)Enum.GetValues(typeof(ContainerPermission)).Cast<ContainerPermission>().Max(), 2));
            for (int i = 0; i <= maxPower; i++)
            {
                // Each power of two is tested on its own. A set bit adds its enum name, so
                // ReadPasswords becomes "READPASSWORDS", and a set bit with no named member would
                // add its number instead.
                ContainerPermission powerTwo = (ContainerPermission)(long)Math.Pow(2, i);
                if ((permission & powerTwo) == powerTwo)
                {
                    UserPermissions.Add(powerTwo.ToString().ToUpperInvariant());
                }
            }
            Result = true;
        }
    }

    /// <summary>
    /// Replaces one user's complete permission value on one container with the posted value.
    /// </summary>
    internal class AdvancedPermissionsSave : DynamicJSONResourceEx
    {
        private long _containerId;
        private long _userId;
        /// <summary>
        /// This is parsed as an Int64 from "cb-user-perm" into the enum and defaults to None when
        /// absent. That default is passed on unchanged.
        /// </summary>
        private ContainerPermission _userContainerPermission;

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            _containerId = base.Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Multipart);
            _userId = base.Builder.RequestData.GetInt64("u", 0, Request.PostDataType.Multipart);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            if (!UserObject.CanManagedContainerPermissions(_containerId))
            {
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPreAuthInputs();
            _userContainerPermission = base.Builder.RequestData.GetEnumFromInt64("cb-user-perm", ContainerPermission.None, Request.PostDataType.Multipart);
        }

        protected override void LoadData()
        {
            // Result then takes UpdatePermissions' return value. The call receives a one-entry
            // dictionary for this user, and its two false arguments are the additive and replace
            // flags that SavePermissions derives from ApplyToChildrenMode.
            base.Result = false;

            // exclude child containers.
            base.Result = db.LAPSDB.Links.UserContainer.UpdatePermissions(_containerId, false, false, new Dictionary<long, ContainerPermission> {
                {
                    _userId, _userContainerPermission
                }
            });

        }
    }

    /// <summary>
    /// Restores a stored permission snapshot by id, then logs a history entry on success.
    /// </summary>
    [DResourceAttr(@"restore-perm-snapshot.json", 2, 1)]
    [DataContract]
    internal class RestoreSnapshot : DynamicJSONResourceEx
    {
        /// <summary>
        /// Defaults to 0 when "id" is absent, and LoadData rejects any id that is not positive.
        /// </summary>
        private long snapshotId;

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
            base.ProcessPreAuthInputs();
            snapshotId = base.Builder.RequestData.GetInt64("id", 0, Request.PostDataType.Multipart);
        }

        protected override void LoadData()
        {
            base.Result = false;

            if (snapshotId <= 0)
            {
                base.Message = Builder.GetLanguageString("permissionSnapshots_NotFound");
                return;
            }

            try
            {
                // The two ActiveDirectory settings decide whether container display names are part
                // of the restore and whether restoring them may overwrite existing ones.
                if (UserContainerSnapshot.RestoreSnapshot(snapshotId, configuration.ActiveDirectory.SnapshotContainerDisplayNames, configuration.ActiveDirectory.RestoreContainerDisplayNamesDestructively))
                {
                    base.Result = true;
                    base.Message = string.Format(Builder.GetLanguageString("permissionSnapshots_RestoreSuccess"), snapshotId);

                    // History is written only after a successful restore. It records the acting
                    // user and a localized event text.
                    db.LAPSDB.History.HistoryLog.Insert(HistoryAction.SnapshotOperation, Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_RestoredSnapshot"));
                }
                else
                {
                    base.Result = false;
                    base.Message = Builder.GetLanguageString("permissionSnapshots_RestoreFailed");

                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception creating permissions snapshot.", ex);
                base.Result = false;
                base.Message = Builder.GetLanguageString("error_SystemError");
            }
        }
    }

    /// <summary>
    /// Deletes a stored permission snapshot by id, using the same id validation, history entry and
    /// exception handling as the restore endpoint.
    /// </summary>
    [DResourceAttr(@"delete-perm-snapshot.json", 2, 1)]
    [DataContract]
    internal class DeleteSnapshot : DynamicJSONResourceEx
    {
        private long snapshotId;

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
            base.ProcessPreAuthInputs();
            snapshotId = base.Builder.RequestData.GetInt64("id", 0, Request.PostDataType.Multipart);
        }

        protected override void LoadData()
        {
            base.Result = false;

            if (snapshotId <= 0)
            {
                base.Message = Builder.GetLanguageString("permissionSnapshots_NotFound");
                return;
            }

            try
            {
                // A false return from DeleteSnapshot gives the delete-failed message. An exception
                // gives the generic system error instead.
                if (UserContainerSnapshot.DeleteSnapshot(snapshotId))
                {
                    base.Result = true;
                    base.Message = string.Format(Builder.GetLanguageString("permissionSnapshots_DeleteSuccess"), snapshotId);

                    db.LAPSDB.History.HistoryLog.Insert(HistoryAction.SnapshotOperation, Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_DeletedSnapshot"));
                }
                else
                {
                    base.Result = false;
                    base.Message = Builder.GetLanguageString("permissionSnapshots_DeleteFailed");

                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception creating permissions snapshot.", ex);
                base.Result = false;
                base.Message = Builder.GetLanguageString("error_SystemError");
            }

        }
    }

    /// <summary>
    /// Creates a permission snapshot under a posted name, or under a generated default name when
    /// none is posted.
    /// </summary>
    [DResourceAttr(@"create-perm-snapshot.json", 2, 1)]
    [DataContract]
    internal class CreateSnapshot : DynamicJSONResourceEx
    {
        /// <summary>
        /// The posted name is filtered with RemoveControl and the Number, Hyphen and Quotes flags.
        /// It is null when absent.
        /// </summary>
        private string snapshotName;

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
            base.ProcessPreAuthInputs();

            snapshotName = base.Builder.RequestData.GetString("name", null, Request.PostDataType.Multipart, FilterType.RemoveControl, FilterFlags.Number | FilterFlags.Hyphen | FilterFlags.Quotes);
        }

        protected override void LoadData()
        {
            base.Result = false;

            try
            {
                // One timestamp is taken here and used for both the default name and the snapshot
                // record, so the two always match.
                DateTime createdDateTime = DateTime.Now;

                if (snapshotName.IsNullOrWhiteSpace())
                {
                    // A blank name is replaced by the localized default label followed by the
                    // creation time in parentheses, using the pattern yyyy-MM-dd hh:mm:ss.f.
                    snapshotName = string.Format("{0} ({1:yyyy-MM-dd hh:mm:ss.f})",
                     Builder.GetLanguageString("permissionSnapshots_Name_Default"),
                     createdDateTime);
                }
                else if(snapshotName.Length > 100)
                {
                    // A name longer than 100 characters is cut to its first 100. A 130-character
                    // name keeps characters 0 to 99.
                    snapshotName = snapshotName.Substring(0, 100);
                }

                if (UserContainerSnapshot.CreateSnapshot(snapshotName, createdDateTime, false, configuration.ActiveDirectory.SnapshotContainerDisplayNames))
                {
                    base.Result = true;
                    base.Message = string.Format(Builder.GetLanguageString("permissionSnapshots_CreateSuccess"), snapshotName);

                    // The final name, whether generated or truncated, is passed as the format
                    // argument of the history text.
                    db.LAPSDB.History.HistoryLog.Insert(HistoryAction.SnapshotOperation, Builder.Session.UserID, Builder.GetLanguageString("historyLog_Event_CreatedSnapshot"), new object[] { snapshotName });
                }
                else
                {
                    base.Result = false;
                    base.Message = Builder.GetLanguageString("permissionSnapshots_CreateFailed");

                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception creating permissions snapshot.", ex);
                base.Result = false;
                base.Message = Builder.GetLanguageString("error_SystemError");
            }

        }
    }

    /// <summary>
    /// Sets or clears the display name of an Active Directory container, then logs the change.
    /// </summary>
    [DResourceAttr(@"rename-container-save.json", 2, 1)]
    [DataContract]
    internal class SaveContainerDisplayName : DynamicJSONResourceEx
    {
        private long _containerId;
        private string _displayName;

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

            _containerId = base.Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Multipart);
            // The display name is filtered only with RemoveControl and no extra flags. It is null
            // when absent.
            _displayName = base.Builder.RequestData.GetString("mrc-displayname", null, Request.PostDataType.Multipart, FilterType.RemoveControl, FilterFlags.None);
        }

        protected override void LoadData()
        {
            base.Result = false;


            if (_containerId <= 0)
            {
                base.Message = Builder.GetLanguageString("label_ContainerNotFound");
                return;
            }

            // Loading the container confirms that it exists. An id of zero or less and an unknown
            // id both give the same not-found message.
            ADContainer container = new ADContainer();
            if(!container.LoadByID(_containerId))
            {
                base.Message = Builder.GetLanguageString("label_ContainerNotFound");
                return;
            }

            // A blank name becomes null so the display name is cleared. The null-conditional
            // length check below then evaluates to false and skips truncation.
            if(_displayName.IsNullOrWhiteSpace())
            {
                _displayName = null;
            }

            if(_displayName?.Length > 1000)
            {
                _displayName = _displayName.Substring(0, 1000);
            }

            // Truncation to 1000 characters happens before the value is HTML-encoded.
            container.DisplayName = _displayName.HTMLEncode();
            if (container.Update())
            {
                // The history entry records the distinguished name and the new display name, and
                // falls back to the container's Name when the display name was cleared.
                HistoryLog.Insert(HistoryAction.ModifyConfig, Builder.Session.UserID,
                    Builder.GetLanguageString("historyLog_Event_Config_SavedDisplayName"),
                    container.DistinguishedName, container.DisplayName ?? container.Name);

                base.Result = true;
                base.Message = Builder.GetLanguageString("renameContainer_JSON_Saved");
            }
            else
            {
                base.Message = Builder.GetLanguageString("renameContainer_JSON_Failed");
            }
        }
    }

    /// <summary>
    /// Saves a container's full permission grid, mapping each permission kind to the users posted
    /// for it, and can push the result to child containers.
    /// </summary>
    [DResourceAttr(@"save-permissions.json", 2, 1)]
    [DataContract]
    internal class SavePermissions : DynamicJSONResourceEx
    {
        /// <summary>
        /// Maps each permission kind that has a form field to the user ids posted in that field. It
        /// is filled in ProcessPostAuthInputs and read in LoadData.
        /// </summary>
        private Dictionary<ContainerPermission, long[]> permissionUsers = new Dictionary<ContainerPermission, long[]>();
        private long containerId;
        private ApplyToChildrenMode applyToChildren;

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
            base.ProcessPreAuthInputs();

            containerId = base.Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Multipart);
            // The posted integer picks the ApplyToChildrenMode and defaults to DoNotApply.
            // LoadData turns it into the additive and replace flags for UpdatePermissions.
            applyToChildren = Builder.RequestData.GetEnumFromInt<ApplyToChildrenMode>("perm-replace-child", ApplyToChildrenMode.DoNotApply, Request.PostDataType.Multipart);

            // Each enum value asks PermissionUniqueID for its form field name. Values without a
            // name are skipped, and the ContainsKey check stops a second add for enum values that
            // share a number.
            foreach (ContainerPermission permission in Enum.GetValues(typeof(ContainerPermission)))
            {
                string values = db.LAPSDB.Links.UserContainer.PermissionUniqueID(permission);
                if (!string.IsNullOrWhiteSpace(values) && !permissionUsers.ContainsKey(permission))
                {
                    permissionUsers.Add(permission, Builder.RequestData.GetIntArray(values, Request.PostDataType.Multipart, true));
                }
            }
        }

        protected override void LoadData()
        {
            base.Result = false;

            ADContainer container = new ADContainer();
            if (!container.LoadByID(containerId))
            {
                base.Message = Builder.GetLanguageString("label_ContainerNotFound");
                return;
            }

            // Count measures permission kinds that have a field name, not posted users. Empty or
            // null arrays are filtered separately in the loop below.
            if (permissionUsers.Count == 0)
            {
                // remove all permissions

                Log.Write("Removing all user permissions from container {0}.", LogCat.Info, containerId);
                // A null dictionary is passed when every permission on the container is being
                // removed, still with the flags for child containers.
                if (db.LAPSDB.Links.UserContainer.UpdatePermissions(containerId, applyToChildren == ApplyToChildrenMode.Additive, applyToChildren == ApplyToChildrenMode.Replace, null))
                {
                    base.Result = true;

                    HistoryLog.ModifyConfig(Builder.Session.UserID,
                        Builder.GetLanguageString("historyLog_Event_Config_RemovedAllPermissions", true),
                        container.DistinguishedNameToPath());
                }
                else
                {
                    base.Message = Builder.GetLanguageString("settings_Permissions_JSON_Failed");
                }

                return;
            }

            // Holds the merged flags per user id. One user posted under several permission kinds
            // ends up with one combined value.
            Dictionary<long, ContainerPermission> newPermissions = new Dictionary<long, ContainerPermission>();
            bool hasDelete = false;
            bool hasDeleteForest = false;
            foreach (var userValuesArray in permissionUsers)
            {
                if (userValuesArray.Value != null && userValuesArray.Value.Length > 0)
                {
                    // These are the flags to strip from a user who already has an entry when this
                    // permission is merged in, so that a direct grant and its authorisation-based
                    // counterpart do not both remain.
                    ContainerPermission deleteAntiOperation = ContainerPermission.None;
                    switch (userValuesArray.Key)
                    {
                        case ContainerPermission.ReadPasswords:
                            deleteAntiOperation = ContainerPermission.ReadPasswordWithAuthorisation;
                            break;

                        case ContainerPermission.ExpirePasswords:
                            deleteAntiOperation = ContainerPermission.ExpirePasswordWithAuthorisation;
                            break;

                        // The authorisation-based read and expire permissions mark hasDelete,
                        // because they need some user who can authorise requests.
                        case ContainerPermission.ReadPasswordWithAuthorisation:
                            deleteAntiOperation = ContainerPermission.ReadPasswords | ContainerPermission.ReadPasswordWithJustification;
                            hasDelete = true;
                            break;

                        case ContainerPermission.ExpirePasswordWithAuthorisation:
                            deleteAntiOperation = ContainerPermission.ExpirePasswords | ContainerPermission.ExpirePasswordWithJustification;
                            hasDelete = true;
                            break;

                        // hasDeleteForest is set only when the AuthoriseRequests field lists at
                        // least one user, because empty arrays never reach this switch.
                        case ContainerPermission.AuthoriseRequests:
                            hasDeleteForest = true;
                            break;
                    }

                    for (int n = 0; n < userValuesArray.Value.Length; n++)
                    {
                        // The outcome depends on order, because stripping only applies to users
                        // who already have an entry. A user given ReadPasswords first and then
                        // ReadPasswordWithAuthorisation ends with only the latter. In the reverse
                        // order the user ends with only ReadPasswords.
                        InsertOrUpdate(newPermissions, userValuesArray.Value[n], userValuesArray.Key, deleteAntiOperation);
                    }
                }
            }

            // An authorisation-based permission without any user who can authorise requests
            // rejects the whole save, and nothing is written.
            if (hasDelete && !hasDeleteForest)
            {
                base.Message = Builder.GetLanguageString("settings_Permissions_JSON_AuthUserRequired");
                return;
            }

            if (db.LAPSDB.Links.UserContainer.UpdatePermissions(containerId, applyToChildren == ApplyToChildrenMode.Additive, applyToChildren == ApplyToChildrenMode.Replace, newPermissions))
            {
                base.Message = Builder.GetLanguageString("settings_Permissions_JSON_Success");
                base.Result = true;

                // The history entry records the container path and both child-container flags.
                HistoryLog.ModifyConfig(Builder.Session.UserID,
                    Builder.GetLanguageString("historyLog_Event_Config_SavedContainerPermissions", true),
                    container.DistinguishedNameToPath(), applyToChildren == ApplyToChildrenMode.Additive,
                    applyToChildren == ApplyToChildrenMode.Replace);
            }
            else
            {
                base.Message = Builder.GetLanguageString("settings_Permissions_JSON_Failed");
            }
        }

        /// <summary>
        /// Posted as an integer in "perm-replace-child". Additive and Replace become the two
        /// boolean arguments of UpdatePermissions, and DoNotApply makes both false.
        /// </summary>
        public enum ApplyToChildrenMode
        {
            DoNotApply = 0,
            Additive = 1,
            Replace = 2
        }
        /// <summary>
        /// Adds a new user with only the given permission and ignores antipermission. For an
        /// existing user it ORs the permission in first and then clears the antipermission bits.
        /// </summary>
        private void InsertOrUpdate(Dictionary<long, ContainerPermission> perArray, long userId, ContainerPermission permission, ContainerPermission antipermission = ContainerPermission.None)
        {
            if (perArray.ContainsKey(userId))
            {
                perArray[userId] |= permission;

                if (antipermission != ContainerPermission.None)
                {
                    perArray[userId] &= ~antipermission;
                }
            }
            else
            {
                perArray.Add(userId, permission);
            }
        }
    }
}
