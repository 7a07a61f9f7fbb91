/*
 * Renders a modal window in which an administrator picks a user or group to add to the permissions
 * list. Initialize sets the localized title. SetupForm gives the form its id and embeds localized
 * status text. InitButtons puts a submit button in the positive slot. WriteBody writes a prompt,
 * two hidden fields and an auto-suggest field. Authorized lets the window render only after the
 * base check passes and the current user carries the Admin setting flag.
 */
using System;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.DResource;
using zentenix.resourcemanager;
using zentenix.lapsui.service.Management;
using Form = zentenix.http.Components.Forms;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    [DResourceAttr("add-user-to-perm.html", 1.0, 1.0)]
    internal class AddUserToPermissionsModal : DynamicBootstrapWindowEx
    {
        #region Constructor

        public AddUserToPermissionsModal() : base("modal-add-user-to-perm", false)
        {

        }


        #endregion

        #region Overrided methods

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("addUserToPermissions_Title");
        }

        #region Form

        protected override void SetupForm()
        {
            base.SetupForm();

            // The form id and the disabled browser autocomplete apply to the form that wraps the
            // body written by WriteBody.
            FormAttributes.ID = "frm-mautp";
            FormAttributes.DisableAutoComplete = true;

            // These four custom attributes embed localized title and message pairs for two
            // outcomes, an invalid entry and an entry that already exists, directly in the form
            // markup.
            FormAttributes.AddCustomAttribute("data-sm-invalid-t",
                Builder.GetLanguageString("userPermissions_AddUser_Status_Invalid_Title"));
            FormAttributes.AddCustomAttribute("data-sm-invalid-m",
                Builder.GetLanguageString("userPermissions_AddUser_Status_Invalid_Message"));
            FormAttributes.AddCustomAttribute("data-sm-exists-t",
                Builder.GetLanguageString("userPermissions_AddUser_Status_Exists_Title"));
            FormAttributes.AddCustomAttribute("data-sm-exists-m",
                Builder.GetLanguageString("userPermissions_AddUser_Status_Exists_Message"));
        }

        #endregion


        #region Buttons
        protected override void InitButtons()
        {
            base.InitButtons();

            // The button is given a submit type, so pressing it submits the form rather than
            // acting as a plain button.
            Form.Button addUserButton = new Form.Button(null,
                new ComponentAttributes("btn-add-user-to-perm", "btn-add-user-to-perm"));
            addUserButton.Type = Form.Button.ButtonType.Submit;
            addUserButton.Text = Builder.GetLanguageString("addUserToPermissions_AddUserOrGroup");
            addUserButton.Style = Form.Button.ButtonStyle.Primary;
            addUserButton.Icon = LineAwesomeIcon.UserPlusSolid;

            SetButton(ButtonSlot.Positive, addUserButton);
        }
        #endregion


        public override bool Authorized()
        {
            // The base check runs first, and a failure there returns before the admin test, so
            // such refusals write no security history entry.
            if (!base.Authorized())
                return false;
            // A non-administrator is refused, and the attempt is written to the security history
            // log under their own id, domain and username.
            if ((UserObject.Settings & User.UserSetting.Admin) != User.UserSetting.Admin)
            {
                db.LAPSDB.History.HistoryLog.Security(UserObject.UserID,
                    Builder.GetLanguageString("historyLog_Security_AttemptAddUserToContainer", true),
                    UserObject.Domain, UserObject.Username);
                return false;
            }
            // Settings is tested as a bit mask, so the Admin flag grants access whatever other
            // settings flags are also set.
            return true;
        }


        protected override void WriteBody()
        {
            using (new Div(Builder.HTMLContent))
            {
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                {
                    p.Append(Builder.GetLanguageString("addUserToPermissions_AddUserSuggest"));
                }

                // Both hidden fields, for a user id and a group marker, are written with no value
                // set here.
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden,
                    new ComponentAttributes("add-user-perm-userid", "add-user-perm-userid")))
                {
                }
                using (Input i = new Input(Builder.HTMLContent, Input.InputType.Hidden,
                    new ComponentAttributes("add-user-perm-isgroup", "add-user-perm-isgroup")))
                {
                }


                // The auto-suggest field gets a localized label and the input id
                // add-user-perm-input, and it queries finduser.json.
                using (AjaxAutoSuggest userAutoComplete = new AjaxAutoSuggest(Builder.HTMLContent,
                    Builder.GetLanguageString("addUserToPermissions_UserOrGroupName"), "add-user-perm-input",
                    "finduser.json", new ComponentAttributes(id: "add-user-perm-as")))
                {
                    // With MinChars at 3, typing "ad" triggers no lookup, while "adm" does.
                    userAutoComplete.MinChars = 3;
                    // The custom attribute also turns off browser autocomplete on the suggest
                    // input itself, in addition to the form-wide setting.
                    userAutoComplete.Attributes.AddCustomAttribute("autocomplete", "off");
                    userAutoComplete.Required();
                }
            }
        }
        #endregion
    }
}
