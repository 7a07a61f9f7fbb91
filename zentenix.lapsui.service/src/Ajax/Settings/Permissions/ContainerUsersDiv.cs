using System;
using System.Collections.Generic;
using System.Security;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.activedirectory.LDAP;
using zentenix.lapsui.db.LAPSDB.Links;
using Form = zentenix.http.Components.Forms;
using Links = zentenix.lapsui.db.LAPSDB.Links;
using Table = zentenix.http.Components.Table;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    using Email = zentenix.lapsui.configuration.Email;
    /// <summary>
    /// Renders the permission table for one container: a header row, one row per user or group with
    /// its permission flags, and the add, remove and save buttons.
    /// </summary>
    [DResourceAttr("container-users.html", 1.0, 1.0)]
    internal class ContainerUsersDiv: AjaxResource
    {
        internal lapsui.db.LAPSDB.ActiveDirectory.ADContainer Container { get; private set; } = null;
        private string overlayMessage = null;
        private bool overlaySuccess = true;

        public ContainerUsersDiv()
        {
            
        }

        public override void ProcessPostAuthInputs()
        {
            // A missing, zero or negative "c" leaves Container null, and the page then renders
            // with an overlay and disabled controls.
            long containerID = 0;
            if (Builder.RequestData.ContainsKey("c"))
                containerID = Builder.RequestData.GetInt64("c", 0, Request.PostDataType.Mixed);

            if (containerID > 0)
            {
                Container = new ADContainer();
                // An id that loads nothing is treated the same as no container selected.
                if(!Container.LoadByID(containerID))
                    Container = null;
            }
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            // Only administrators may view this table. All other users are refused,
            // even when the base check passes.
            if ((UserObject.Settings & User.UserSetting.Admin) != User.UserSetting.Admin)
                return false;

            return true;
        }

        public override void BuildHTML()
        {
            bool blockAuth = false;
            if (!Email.EmailIsEnabled())
                blockAuth = true;

            IReadOnlyList<User.UserWithPermissions> users = null;
            // With no container, users stays null and the body is drawn empty.
            if(Container != null)
                users = UserContainer.GetUserPermissionsByContainer(Container.GUID, true, false);

            using (new Flex(Builder.HTMLContent, Flex.FlexContentJustification.Between,
                Flex.FlexItemAlignment.Center))
            {
                using (Div curDiv = new Div(Builder.HTMLContent, new ComponentAttributes(@class: "container-current")))
                {
                    if (Container != null)
                    {
                        LdapPath path = new LdapPath(Container.DistinguishedName);
                        curDiv.Append(path.Path.ToPath(false));

                        using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden,
                            new ComponentAttributes("containerid", "c")))
                        {
                            // The container id is kept in a hidden field so later requests can
                            // tell which container is being edited.
                            i.Value = Container.ContainerID.ToString();
                        }
                    }
                }

                using (Anchor ouRename = new Anchor(Builder.HTMLContent, "#", LineAwesomeIcon.EditSolid,
                    new ComponentAttributes(id: "ou-rename", @class: "mr-2 text-nowrap text-small")))
                {
                    ouRename.Text = Builder.GetLanguageString("action_Rename");
                    if(Container == null)
                        ouRename.Attributes.AddClass("disabled");
                }
            }

            using (Input permReplaceChild = new Input(Builder.HTMLContent, Input.InputType.Hidden,
                new ComponentAttributes("perm-replace-child", "perm-replace-child")))
            {
                // Starts at 0; a client-side script may change it before saving.
                permReplaceChild.Value = "0";
            }



            using (new Div(Builder.HTMLContent, new ComponentAttributes(id: "user-table-container", @class: "user-table-container")))
            {
                using (Table.Table table = new Table.Table(Builder.HTMLContent))
                {
                    table.IncludeOverlay = true;
                    // With no container, the table is still built but covered by a message that
                    // asks the user to pick one.
                    if (Container == null)
                    {
                        table.DisplayOverlay = true;
                        using (new Div(table.OverlayBuilder, new ComponentAttributes(@class: "text-center")))
                        {
                            using (HeaderText overlayHeading =
                                new HeaderText(table.OverlayBuilder, 2))
                            {
                                overlayHeading.Append(
                                    Builder.GetLanguageString("containerUsers_NoContainerSelected"));
                            }

                            using (Paragraph p = new Paragraph(table.OverlayBuilder))
                            {
                                p.Append(
                                    Builder.GetLanguageString(
                                        "containerUsers_NoContainerSelected_Message"));
                            }
                        }
                    }
                    


                    var tasks = ComputerManagementTask.GetAllTasks();
                    var enabled = ComputerManagement.AllEnabledTasks();

                    // The order of the header cells must match the order of the row cells below
                    // and in BlankUserRow, or columns will line up with the wrong headers.
                    using (Table.Row hr = table.AddHeader())
                    {
                        hr.AddCheckbox(null, null, "select-all", false, false, true);


                        hr.AddCell("&nbsp;", new ComponentAttributes(@class: "w-48"));
                        hr.AddCell(Builder.GetLanguageString("label_Username"));

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ReadComputerInfo"),
                            LineAwesomeIcon.ListSolid, false, true);

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_WriteComputerInfo"),
                            LineAwesomeIcon.EditSolid, false);



                        // Only the first task header is marked section-start, which matches the
                        // single section opened for tasks in each row.
                        bool first = true;
                        foreach (var t in tasks)
                        {
                            AddHeaderCell(hr, Builder.GetLanguageString(t.NameString), t.Icon, false, first, 
                                !enabled.ContainsKey(t.GUID) || !enabled[t.GUID]);
                            first = false;
                        }

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ReadPasswords"),
                            LineAwesomeIcon.KeySolid, false, true);

                        // reqAuth adds a lock icon to show that this column is the approval-gated
                        // variant.
                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ReadPasswordWithAuth"),
                            LineAwesomeIcon.KeySolid, true, false, blockAuth);

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ReadPasswordWithJustification"),
                            LineAwesomeIcon.CommentAltSolid, false);



                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ExpirePasswords"),
                            LineAwesomeIcon.PencilAltSolid, false, true);

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ExpirePasswordWithAuth"),
                            LineAwesomeIcon.PencilAltSolid, true, false, blockAuth);

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_ExpirePasswordWithJust"),
                            LineAwesomeIcon.CommentAltSolid, false);


                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_AuthoriseRequests"),
                            LineAwesomeIcon.ShieldAltSolid, false, true, blockAuth);

                        AddHeaderCell(hr, Builder.GetLanguageString("containerUsers_Permission_AuthoriseSelfServiceRequests"),
                            LineAwesomeIcon.ShareSolid, false, false, blockAuth);
                    }

                    if(users == null || users.Count == 0)
                        table.InsertEmptyBody();
                    else
                    {
                        foreach (var u in users)
                        {
                            using (Table.Row tr = table.AddRow())
                            {
                                tr.Attributes.AddCustomAttribute("data-id", u.UserID.ToString());
                                tr.Initialise();

                                tr.AddCheckbox("cb-select-user", u.UserID.ToString(), "select-user",
                                    false, false, true);

                                // GROUP is a bit flag in Settings; a user or group with other bits
                                // set still matches.
                                if ((u.Settings & User.UserSetting.GROUP) ==
                                    User.UserSetting.GROUP)
                                    tr.AddCell(Icons.LineAwesome.ToItalic(LineAwesomeIcon.UsersSolid, BootstrapColour.Muted));
                                else
                                    tr.AddCell(Icons.LineAwesome.ToItalic(LineAwesomeIcon.UserSolid, BootstrapColour.Muted));



                                tr.AddCell(u.SafeDomain + "/" + u.SafeUsername);

                                // perm is a display copy of u.Permissions; the flags stored on the
                                // user are left unchanged.
                                ContainerPermission perm = u.Permissions;
                                // Having both PERM_READ and PERM_READ_WITHAUTH shows as read only,
                                // because direct read already covers it. For example,
                                // READ|READ_WITHAUTH is displayed as READ alone.
                                if ((u.Permissions & ContainerPermission.PERM_READ) ==
                                    ContainerPermission.PERM_READ &&
                                    (u.Permissions & ContainerPermission.PERM_READ_WITHAUTH) ==
                                    ContainerPermission.PERM_READ_WITHAUTH)
                                    perm = perm & ~ContainerPermission.PERM_READ_WITHAUTH;

                                // Without direct read, the justification flag is hidden. Its
                                // checkbox is also disabled further down.
                                if ((perm & ContainerPermission.PERM_READ) != ContainerPermission.PERM_READ)
                                    perm = perm & ~ContainerPermission.PERM_READ_JUSTIFICATION;


                                // The same rule as for read: having both PERM_WRITE and
                                // PERM_WRITE_WITHAUTH shows only PERM_WRITE as checked.
                                if ((u.Permissions & ContainerPermission.PERM_WRITE) ==
                                    ContainerPermission.PERM_WRITE &&
                                    (u.Permissions & ContainerPermission.PERM_WRITE_WITHAUTH) ==
                                    ContainerPermission.PERM_WRITE_WITHAUTH)
                                    perm = perm & ~ContainerPermission.PERM_WRITE_WITHAUTH;


                                tr.AddCheckboxSectionStart(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READINFO),
                                    u.UserID, "cb-user-perm p-rinfo",
                                    ((perm & ContainerPermission.PERM_READINFO) == ContainerPermission.PERM_READINFO));

                                tr.AddCheckbox(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITEINFO),
                                    u.UserID, "cb-user-perm p-winfo",
                                    ((perm & ContainerPermission.PERM_WRITEINFO) == ContainerPermission.PERM_WRITEINFO),
                                    false, true);

                                bool first = true;
                                foreach (var t in tasks)
                                {
                                    if (first)
                                    {
                                        tr.AddCheckboxSectionStart(
                                            Links.UserContainer.PermissionUniqueID(t.RequiredPermissions), 
                                                u.UserID, "cb-user-perm",
                                            ((perm & t.RequiredPermissions) == t.RequiredPermissions), 
                                            !enabled.ContainsKey(t.GUID) || !enabled[t.GUID]);
                                        first = false;
                                    }
                                    else
                                    {
                                        tr.AddCheckbox(
                                            Links.UserContainer.PermissionUniqueID(t.RequiredPermissions),
                                            u.UserID, "cb-user-perm",
                                            ((perm & t.RequiredPermissions) == t.RequiredPermissions),
                                            !enabled.ContainsKey(t.GUID) || !enabled[t.GUID], true);
                                    }
                                }


                                tr.AddCheckboxSectionStart(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READ), u.UserID,
                                    "cb-user-perm p-read",
                                    ((perm & ContainerPermission.PERM_READ) == ContainerPermission.PERM_READ));

                                tr.AddCheckbox(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READ_WITHAUTH),
                                    u.UserID, "cb-user-perm p-read p-read-wa",
                                    ((perm & ContainerPermission.PERM_READ_WITHAUTH) ==
                                     ContainerPermission.PERM_READ_WITHAUTH), blockAuth, true);

                                tr.AddCheckbox(
                                    Links.UserContainer.PermissionUniqueID(
                                        ContainerPermission.PERM_READ_JUSTIFICATION),
                                    u.UserID, "cb-user-perm p-read-just",
                                    ((perm & ContainerPermission.PERM_READ_JUSTIFICATION) ==
                                     ContainerPermission.PERM_READ_JUSTIFICATION),
                                    ((perm & ContainerPermission.PERM_READ) != ContainerPermission.PERM_READ), true);


                                tr.AddCheckboxSectionStart(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITE), u.UserID,
                                    "cb-user-perm p-write",
                                    ((perm & ContainerPermission.PERM_WRITE) == ContainerPermission.PERM_WRITE));

                                tr.AddCheckbox(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITE_WITHAUTH),
                                    u.UserID, "cb-user-perm p-write p-write-wa",
                                    ((perm & ContainerPermission.PERM_WRITE_WITHAUTH) ==
                                     ContainerPermission.PERM_WRITE_WITHAUTH), blockAuth, true);

                                tr.AddCheckbox(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission
                                        .PERM_WRITE_JUSTIFICATION),
                                    u.UserID, "cb-user-perm p-write-just",
                                    ((perm & ContainerPermission.PERM_WRITE_JUSTIFICATION) ==
                                     ContainerPermission.PERM_WRITE_JUSTIFICATION),
                                    ((perm & ContainerPermission.PERM_WRITE) != ContainerPermission.PERM_WRITE), true);


                                tr.AddCheckboxSectionStart(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_AUTH),
                                    u.UserID, "cb-user-perm p-auth",
                                    ((perm & ContainerPermission.PERM_AUTH) == ContainerPermission.PERM_AUTH),
                                    blockAuth);

                                tr.AddCheckboxSectionStart(
                                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_AUTHSELFSERVICE),
                                    u.UserID, "cb-user-perm p-auth-ss",
                                    ((perm & ContainerPermission.PERM_AUTHSELFSERVICE) ==
                                     ContainerPermission.PERM_AUTHSELFSERVICE), blockAuth);
                            }
                        }
                    }


                }
            }

            using (new Div(Builder.HTMLContent, new ComponentAttributes(@class: "row")))
            {
                using (new Div(Builder.HTMLContent, new ComponentAttributes(@class: "col mt-2 ml-2")))
                {
                    using (Form.Button b = new Form.Button(Builder.HTMLContent,
                        new ComponentAttributes(id: "btn-perm-add-user", @class: "mr-2")))
                    {
                        b.Type = Form.Button.ButtonType.Button;
                        b.Style = Form.Button.ButtonStyle.Success;
                        b.Icon = LineAwesomeIcon.UserPlusSolid;
                        b.Text = Builder.GetLanguageString("action_AddUser");
                        if(Container == null)
                            b.Attributes.Disable();
                    }

                    using (Form.Button b = new Form.Button(Builder.HTMLContent,
                        new ComponentAttributes(id: "btn-perm-remove-user")))
                    {
                        b.Type = Form.Button.ButtonType.Button;
                        b.Style = Form.Button.ButtonStyle.DangerOutline;
                        b.Icon = LineAwesomeIcon.UserTimesSolid;
                        b.Text = Builder.GetLanguageString("button_RemoveUsers");
                        // Remove always starts disabled, whether or not a container is loaded. It
                        // is enabled later, outside this code.
                        b.Attributes.Disable();
                    }
                }

                using (new Div(Builder.HTMLContent, new ComponentAttributes(@class: "col text-right mt-2 mr-2 mb-2")))
                {
                    using (Form.Button b = new Form.Button(Builder.HTMLContent,
                        new ComponentAttributes(id: "btn-save-permissions")))
                    {
                        b.Type = Form.Button.ButtonType.Button;
                        b.Style = Form.Button.ButtonStyle.Primary;
                        b.Icon = LineAwesomeIcon.SaveSolid;
                        b.Text = Builder.GetLanguageString("button_SaveChanges");
                        if(Container == null)
                            b.Attributes.Disable();
                    }
                }

            }

            if (blockAuth)
            {
                using (SmallNote sn = new SmallNote(Builder.HTMLContent, true,
                    new ComponentAttributes(@class: "p-2")))
                {
                    sn.Append("* " + Builder.GetLanguageString("containerUsers_EmailNotConfigured"));
                }
            }

            // overlayMessage and overlaySuccess are never set in this class, so the overlay shows
            // only if something outside this code assigns them.
            if (!String.IsNullOrWhiteSpace(overlayMessage))
            {
                if (overlaySuccess)
                {
                    using (ScreenOverlay overlay = ScreenOverlay.Success(Builder.HTMLContent))
                    {
                        overlay.Initialise();
                        overlay.Append(overlayMessage);
                    }
                }
                else
                {
                    using (ScreenOverlay overlay = ScreenOverlay.Error(Builder.HTMLContent))
                    {
                        overlay.Initialise();
                        overlay.Append(overlayMessage);
                    }
                }

            }
        }

        /// <summary>
        /// Writes one header cell. The icon acts as the visible label, and the text goes in a title
        /// and a screen-reader span, with a "disabled" note added when needed.
        /// </summary>
        private void AddHeaderCell(Table.Row headerRow, string text, LineAwesomeIcon icon, bool reqAuth, 
            bool sectionStart = false, bool disabled = false)
        {
            ComponentAttributes attr = new ComponentAttributes();
            attr.AddClass("w-48");
            if (sectionStart)
                attr.AddClass("section-start");

            attr.AddCustomAttribute("title", text);

            if(disabled)
                attr.AddClass("text-muted");

            using (Table.Cell header = headerRow.InitialiseCell(attr))
            {
                header.Initialise();
                if (reqAuth)
                    header.Append(Icons.LineAwesome.ToItalic(LineAwesomeIcon.LockSolid));
                header.Append(Icons.LineAwesome.ToItalic(icon));
                // text is inserted unencoded, so it must be a language string rather than user
                // input.
                header.AppendFormat("<span class=\"sr-only\">{0}{1}</span>", text, 
                    disabled ? " " + Builder.GetLanguageString("containerUsers_Disabled") : "");
            }
        }
    }
}
