/*
 * Builds one table row of unchecked permission checkboxes for a single user or group taken from
 * the request. ProcessPostAuthInputs reads the id, name and group flag into the private fields.
 * BuildHTML then writes the row, or nothing at all when the id or name is missing. The row holds a
 * select checkbox, a type icon, the encoded name, and checkbox sections for info, computer
 * management tasks, read, write and auth permissions. Authorized returns true unconditionally, so
 * this class itself performs no permission check.
 */
using System;
using System.Net;
using System.Text;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.Links;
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
using Links = zentenix.lapsui.db.LAPSDB.Links;
using Table = zentenix.http.Components.Table;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    using Email = zentenix.lapsui.configuration.Email;
    [DResourceAttr("add-blank-to-perm.html", 1.0, 1.0)]
    internal class BlankUserRow : DynamicHTMLResource
    {

        #region Private fields
        /// <summary>
        /// UserID keeps its default of 0 when the request lacks userid, and BuildHTML treats that
        /// value as absent.
        /// </summary>
        private int UserID;
        private string Username;
        private bool IsGroup; 
        #endregion

        #region Constructor
        public BlankUserRow()
        {

        }

        #endregion

        #region Overrided methods

        public override void Initialize()
        {
            
        }

        public override void ProcessPreAuthInputs()
        {
            
        }

        public override bool Authorized()
        {
            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            // userid is read only from POST data, while username and group may come from either
            // source. The username is trimmed, so an input of "   " becomes empty and fails the
            // check in BuildHTML.
            UserID = Builder.RequestData.GetInt32("userid", 0, Request.PostDataType.Post, false);
            Username = Builder.RequestData.GetString("username", null, Request.PostDataType.Mixed,
                ExtensionMethods.FilterType.None,
                ExtensionMethods.FilterFlags.Trim);

            // Only a group value of exactly 1 marks a group, so 0, 2 or a missing value all render
            // the row as a user.
            IsGroup = Builder.RequestData.GetInt16("group", 0, Request.PostDataType.Mixed) == 1;


        }

        public override void BuildHTML()
        {
            // For example, userid=0 or a blank username ends the method before any markup is
            // written, which leaves the response body empty.
            if (UserID <= 0 || String.IsNullOrWhiteSpace(Username))
                return;

            // When email is disabled, blockAuth passes true to the auth-related checkboxes below.
            bool blockAuth = false;
            if (!Email.EmailIsEnabled())
                blockAuth = true;


            using (Table.Row trUser = new Table.Row(Builder.HTMLContent))
            {
                trUser.Attributes.AddCustomAttribute("data-id", UserID.ToString());
                trUser.Initialise();

                trUser.AddCheckbox("cb-select-user", UserID.ToString(), "select-user",
                    false, false, true);

                if (IsGroup)
                    trUser.AddCell(Icons.LineAwesome.ToItalic(LineAwesomeIcon.UsersSolid, BootstrapColour.Muted,
                        Builder.GetLanguageString("label_Group")));
                else
                    trUser.AddCell(Icons.LineAwesome.ToItalic(LineAwesomeIcon.UserSolid, BootstrapColour.Muted,
                        Builder.GetLanguageString("label_User")));

                // The username comes from the request, so it is HTML-encoded before output, and an
                // input such as "<b>" renders as "&lt;b&gt;".
                trUser.AddCell(WebUtility.HtmlEncode(Username));

                // Every permission checkbox takes an identifier derived from its permission
                // through PermissionUniqueID, together with UserID as its value.
                trUser.AddCheckboxSectionStart(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READINFO),
                    UserID.ToString(), "cb-user-perm p-rinfo", false);


                trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITEINFO), UserID.ToString(),
                    "cb-user-perm p-winfo", false, false, true);

                // The first task opens a new checkbox section, and each later task is added with
                // AddCheckbox after it. When there are no tasks, the row gets no task section.
                var tasks = ComputerManagementTask.GetAllTasks();
                var enabled = ComputerManagement.AllEnabledTasks();
                bool first = true;
                foreach (var t in tasks)
                {
                    if (first)
                    {
                        trUser.AddCheckboxSectionStart(Links.UserContainer.PermissionUniqueID(t.RequiredPermissions),
                            UserID.ToString(), "cb-user-perm", false, 
                            !enabled.ContainsKey(t.GUID) || !enabled[t.GUID]);
                        first = false;
                    }
                    else
                    {
                        trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(t.RequiredPermissions),
                            UserID.ToString(), "cb-user-perm", false, 
                            !enabled.ContainsKey(t.GUID) || !enabled[t.GUID], true);
                    }
                }



                trUser.AddCheckboxSectionStart(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READ),
                    UserID.ToString(), "cb-user-perm p-read", false);

                trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READ_WITHAUTH),
                    UserID.ToString(), "cb-user-perm p-read p-read-wa", false, blockAuth, true);

                // The justification checkbox always passes true in the position where the auth
                // checkboxes pass blockAuth, whether or not email is enabled. The write
                // justification checkbox below follows the same rule.
                trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_READ_JUSTIFICATION),
                    UserID.ToString(), "cb-user-perm p-read-just", false, true, true);


                trUser.AddCheckboxSectionStart(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITE),
                    UserID.ToString(), "cb-user-perm p-write", false);

                trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITE_WITHAUTH),
                    UserID.ToString(), "cb-user-perm p-write p-write-wa", false, blockAuth, true);

                trUser.AddCheckbox(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_WRITE_JUSTIFICATION),
                    UserID.ToString(), "cb-user-perm p-write-just", false, true, true);

                // The auth and self-service auth permissions each start a section of their own and
                // pass blockAuth.
                trUser.AddCheckboxSectionStart(Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_AUTH),
                    UserID.ToString(), "cb-user-perm p-auth", false, blockAuth);

                trUser.AddCheckboxSectionStart(
                    Links.UserContainer.PermissionUniqueID(ContainerPermission.PERM_AUTHSELFSERVICE),
                    UserID.ToString(), "cb-user-perm p-auth-ss", false, blockAuth);




            }
        }
        #endregion


    }
}
