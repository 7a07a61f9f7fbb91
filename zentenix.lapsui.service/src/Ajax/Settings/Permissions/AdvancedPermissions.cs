/*
 * Builds the advanced-permissions modal for one Active Directory container. It reads the container
 * ID from the request and refuses users who can't manage that container's permissions. It then
 * loads the container and renders the users holding permissions on it beside a table of permission
 * checkboxes. Authorized depends on ContainerID from ProcessPreAuthInputs, and WriteBody depends
 * on Container from ProcessPostAuthInputs, where null marks a container that couldn't be loaded.
 * The checkbox states come from the first listed user only, and both row builders give their
 * checkboxes the same field name carrying the permission's numeric value.
 */
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;

using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Management.ComputerManagement;
using System.Collections.Generic;
using System.Linq;
using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    class AdvancedPermissions : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Read from the request value "c"; Authorized passes it to the user's permission check.
        /// </summary>
        private long ContainerID;
        /// <summary>
        /// Null when LoadByID fails, in which case WriteBody shows only a warning card.
        /// </summary>
        private ADContainer Container;

        public AdvancedPermissions() : base("modal-advanced-perm", false)
        { }

        public override void Initialize()
        {
            base.Initialize();

            // A generic title that ProcessPostAuthInputs replaces with the container's display
            // name once the container loads.
            this.Title = this.Builder.GetLanguageString("advancedPermissions_Title");
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // Built with no HTML content target and placed in the far-left footer slot; its ID and
            // name are both btn-advanced-perm.
            Button saveChanges = new Button(null, new ComponentAttributes("btn-advanced-perm", "btn-advanced-perm"));
            saveChanges.Type = Button.ButtonType.Clickable;
            saveChanges.Text = this.Builder.GetLanguageString("button_SaveChanges");
            saveChanges.Style = Button.ButtonStyle.Primary;
            saveChanges.Icon = LineAwesomeIcon.Debug;
            this.SetButton(ButtonSlot.FarLeft, saveChanges);
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();

            // Authorized uses this value, so it has to be set before that check runs.
            ContainerID = this.Builder.RequestData.GetInt64("c");
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }

            // A user without the right to manage this container's permissions gets a security
            // history entry recording their domain and username, and the request is refused.
            if (!this.UserObject.CanManagedContainerPermissions(ContainerID))
            {
                db.LAPSDB.History.HistoryLog.Security(this.UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptEditAdvancedPermissions", true), new object[] { this.UserObject.Domain, this.UserObject.Username });
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            Container = new ADContainer();
            // A failed load is logged with the ID and leaves Container null rather than
            // half-loaded, so WriteBody can test for it.
            if (!Container.LoadByID(ContainerID))
            {
                log.Log.Write("Advanced Permissions for container {0}: container not found.", log.LogCat.Error, ContainerID);
                Container = null;
                return;
            }

            // Replaces the generic title set in Initialize.
            this.Title = Container.DisplayName;
        }

        protected override void WriteBody()
        {
            using (new Div(this.Builder.HTMLContent))
            {
                // The warning card stands in for the whole body; the early return skips the user
                // list and permission table.
                if (Container == null)
                {
                    using (Card noPermCard = new Card(this.Builder.HTMLContent))
                    {
                        noPermCard.BackgroundColour = BootstrapColour.Warning;
                        noPermCard.ForegroundColour = BootstrapColour.WarningText;

                        noPermCard.AddParagraph(Builder.GetLanguageString("permissions_Advanced_NoContainer"));
                    }

                    return;
                }

                bool emailEnabled = zentenix.lapsui.configuration.Email.EmailIsEnabled();

                IReadOnlyList<db.LAPSDB.ActiveDirectory.User.UserWithPermissions> usersWithAccess = null;
                if (Container != null)
                {
                    // Looks users up by the container's GUID, not by the numeric ID read from the
                    // request.
                    usersWithAccess = UserContainer.GetUserPermissionsByContainer(Container.GUID, true, false, db.LAPSDB.Links.ContainerPermission.None, false);

                }

                // Only the first listed user's permissions preset the checkboxes; with an empty
                // list the selection stays None.
                db.LAPSDB.Links.ContainerPermission selectedUserPermission = db.LAPSDB.Links.ContainerPermission.None;
                if (usersWithAccess.Count > 0)
                {
                    selectedUserPermission = usersWithAccess[0].Permissions;
                }

                using (Div userSelectBox = new Div(this.Builder.HTMLContent, new ComponentAttributes(null, null, "adv-perm-users")))
                {
                    userSelectBox.Append(Builder.GetLanguageString("permissions_Advanced_GroupOrUserNames"));

                    using (new Div(this.Builder.HTMLContent, new ComponentAttributes(null, null, "adv-perm-user-list")))
                    {
                        // Each user becomes an anchor with href "#", so clicking it navigates
                        // nowhere.
                        foreach (var curUser in usersWithAccess)
                        {
                            using (Anchor userAllow = new Anchor(this.Builder.HTMLContent, new ComponentAttributes(null, null, "adv-perm-user-list-item")))
                            {
                                userAllow.HREF = "#";

                                // The cog icon marks users whose Settings have the bit with value
                                // 1 set; everyone else gets the plain user icon.
                                if (((int)curUser.Settings & 1) == 1)
                                {
                                    userAllow.Icon = LineAwesomeIcon.UserCog;
                                }
                                else
                                {
                                    userAllow.Icon = LineAwesomeIcon.User;
                                }

                                // Shown as domain/username.
                                userAllow.AppendFormat("<span>{0}/{1}</span>", curUser.Domain, curUser.Username);
                            }
                        }
                    }

                    // The add and remove buttons are rendered with IDs only; this class attaches
                    // no action to them.
                    using (new Div(this.Builder.HTMLContent, new ComponentAttributes(null, null, "adv-perm-user-ctrls")))
                    {
                        using (Button addUserBtn = new Button(this.Builder.HTMLContent, new ComponentAttributes("btn-adv-perm-add-user", null, "mr-2")))
                        {
                            addUserBtn.Icon = LineAwesomeIcon.UserPlus;
                            addUserBtn.Type = Button.ButtonType.Small;
                            addUserBtn.Style = Button.ButtonStyle.Info;
                            addUserBtn.Text = this.Builder.GetLanguageString("action_AddUser");

                        }

                        using (Button removeUserBtn = new Button(this.Builder.HTMLContent, new ComponentAttributes("btn-adv-perm-remove-user", null)))
                        {
                            removeUserBtn.Icon = LineAwesomeIcon.UserTimes;
                            removeUserBtn.Type = Button.ButtonType.Small;
                            removeUserBtn.Style = Button.ButtonStyle.Danger;
                            removeUserBtn.Text = this.Builder.GetLanguageString("button_RemoveUsers");
                        }

                    }
                }
                
                using (new Div(this.Builder.HTMLContent, new ComponentAttributes(null, null, "adv-perm-perm-list")))
                {
                    using (Table permissions = new Table(this.Builder.HTMLContent))
                    {
                        // The first header cell spans the icon and name columns, leaving the third
                        // column for the Allow checkboxes.
                        using (Row headerRow = permissions.AddHeader())
                        {
                            using (Cell permHeader = headerRow.InitialiseCell())
                            {
                                permHeader.Attributes.AddCustomAttribute("colspan", "2");
                                permHeader.Append(Builder.GetLanguageString("permissions_Advanced_Permissions"));
                            }
                            headerRow.AddCell(Builder.GetLanguageString("permissions_Advanced_Allow"));
                        }

                        // Rows come in fixed sections, and each section header spans all three
                        // columns.
                        addSectionHeader(permissions, Builder.GetLanguageString("permissions_Advanced_SectionRead"));

                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.ReadContainer, selectedUserPermission);
                        // ReadPassword, ReleasePassword, SubmitAuthRequest and Authorise are drawn
                        // disabled when email isn't enabled; the other built-in rows use the
                        // default, which is enabled.
                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.ReadPassword, selectedUserPermission, !emailEnabled);

                        addSectionHeader(permissions, Builder.GetLanguageString("permissions_Advanced_SectionExpire"));
                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.MarkExpire, selectedUserPermission);
                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.ReleasePassword, selectedUserPermission, !emailEnabled);

                        addSectionHeader(permissions, Builder.GetLanguageString("permissions_Advanced_SectionAuth"));

                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.SubmitAuthRequest, selectedUserPermission, !emailEnabled);
                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.Authorise, selectedUserPermission, !emailEnabled);

                        addSectionHeader(permissions, Builder.GetLanguageString("permissions_Advanced_SectionCompInfo"));

                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.SelfMemberInfo, selectedUserPermission);
                        getPermissionRow(permissions, db.LAPSDB.Links.ContainerPermission.ShowExtraInformation, selectedUserPermission);

                        addSectionHeader(permissions, Builder.GetLanguageString("permissions_Advanced_SectionCMT"));
                        // Every known management task gets a row, whether or not it is enabled in
                        // configuration.
                        IReadOnlyList<ComputerManagementTask.CMTInfo> cmtList = zentenix.lapsui.service.Management.ComputerManagement.ComputerManagementTask.GetAllTasks();
                        Dictionary<string, bool> cmt_enabled = zentenix.lapsui.configuration.ComputerManagement.AllEnabledTasks();

                        foreach (ComputerManagementTask.CMTInfo curTask in cmtList)
                        {
                            // A task missing from the enabled map counts as disabled, as does one
                            // mapped to false; its row is still drawn, but with the checkbox
                            // disabled.
                            bool isEnabled = cmt_enabled.ContainsKey(curTask.GUID) && cmt_enabled[curTask.GUID];

                            // The checkbox value is the task's RequiredPermissions, not a separate
                            // task identifier.
                            getCMTPermissionRow(permissions, curTask.RequiredPermissions, selectedUserPermission, !isEnabled, curTask.NameString, curTask.Icon);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a sub-heading row with class adv-perm-subheader whose single cell spans all three
        /// columns.
        /// </summary>
        private void addSectionHeader(Table permissionTable, string header)
        {
            using (Row headerRow = permissionTable.AddRow(new ComponentAttributes(null, null, "adv-perm-subheader")))
            {
                headerRow.Initialise();

                using (Cell headerCell = headerRow.InitialiseCell())
                {
                    headerCell.Attributes.AddCustomAttribute("colspan", "3");
                    headerCell.Append(header);
                }
            }
        }

        /// <summary>
        /// Adds a row with an icon cell, the localized permission name and a checkbox. The box is
        /// ticked when every bit of permission is present in selectedUserPermission. For example,
        /// with a permission of 6 and a selection of 4, 6 &amp; 4 = 4 ≠ 6 leaves it clear, while a
        /// selection of 7 gives 6 and ticks it.
        /// </summary>
        private void getPermissionRow(Table permissionTable, ContainerPermission permission, ContainerPermission selectedUserPermission, bool permissionDisabled = false)
        {
            using (Row permRow = permissionTable.AddRow())
            {
                permRow.Initialise();

                using (Cell headerIconCell = permRow.InitialiseCell())
                {
                    headerIconCell.Initialise();

                    // Icons are matched by exact value; a permission outside these eight branches
                    // leaves the icon cell empty.
                    if (permission == ContainerPermission.ReadContainer)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Folder));
                    }
                    else if (permission == ContainerPermission.ReadPassword)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Folder));
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Key));
                    }
                    else if (permission == ContainerPermission.MarkExpire)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Calendar));
                    }
                    else if (permission == ContainerPermission.ReleasePassword)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Calendar));
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Key));
                    }
                    else if (permission == ContainerPermission.SubmitAuthRequest)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.ThumbsUp));
                    }
                    else if (permission == ContainerPermission.Authorise)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.UserCheck));
                    }
                    else if (permission == ContainerPermission.SelfMemberInfo)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Desktop));
                    }
                    else if (permission == ContainerPermission.ShowExtraInformation)
                    {
                        headerIconCell.Append(LineAwesome.ToItalic(LineAwesomeIcon.Info));
                    }
                }

                // The language key is the NameKey of the permission's attribute; the enum holds
                // several names for one value, so the member name can't pick it.
                permRow.AddCell(Builder.GetLanguageString(permission.NameKey()));
                // Every checkbox shares the array-style name cb-user-perm[], with the permission's
                // value as a decimal string, so each ticked box contributes one numeric value
                // under the same field.
                permRow.AddCheckbox("cb-user-perm[]", ((long)permission).ToString(), null, ((permission & selectedUserPermission) == permission), permissionDisabled, true);
            }
        }

        /// <summary>
        /// Same layout and tick test as getPermissionRow, but the icon and the language key for the
        /// name come from the task.
        /// </summary>
        private void getCMTPermissionRow(Table permissionTable, ContainerPermission permission, ContainerPermission selectedUserPermission, bool permissionDisabled, string cmtName, LineAwesomeIcon cmtIcon)
        {
            using (Row permRow = permissionTable.AddRow())
            {
                permRow.Initialise();

                using (Cell headerIconCell = permRow.InitialiseCell())
                {
                    headerIconCell.Initialise();
                    headerIconCell.Append(LineAwesome.ToItalic(cmtIcon));
                }

                permRow.AddCell(Builder.GetLanguageString(cmtName));
                permRow.AddCheckbox("cb-user-perm[]", ((long)permission).ToString(), null, ((permission & selectedUserPermission) == permission), permissionDisabled, true);
            }
        }
    }
}
