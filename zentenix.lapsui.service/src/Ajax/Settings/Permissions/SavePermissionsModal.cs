/*
 * Shows the admin-only confirmation step before container permissions are saved. Besides the
 * are-you-sure text, it offers the radio group "rg-apply-to-children", whose values are the
 * integer codes of ApplyToChildrenMode: do not apply, additive or replace. The confirm button gets
 * the fixed id and name "btn-confirm-save-perm", and the base cancel button is given new text.
 * Non-admins are refused and get a security history entry.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.http.Request;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Settings;
using zentenix.lapsui.service.Ajax.Settings.Containers;
using zentenix.log;
using zentenix.resourcemanager;
using ApplyToChildren = zentenix.lapsui.service.JSON.Config.Permissions.SavePermissions.ApplyToChildrenMode;
using System;
using System.Linq;
using FUserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Permissions
{
    [DResource(filename: "save-permissions.html", mime: ResourceManager.ResourceMimeType.html, version: ResourceManager.ResourceVersion.v1_0)]
    class SavePermissionsModal : DynamicBootstrapWindowEx
    {
        public SavePermissionsModal() : base("modal-save-permissions", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();

            Title = Builder.GetLanguageString("savePermissions_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            // A fixed form ID, different from the snapshot modals' form IDs.
            FormAttributes.ID = "form-save-permissions";
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // Unlike the action buttons in the other modals, this one is given a fixed id and
            // name.
            Button template = new Button(attributes: new ComponentAttributes(id: "btn-confirm-save-perm", name: "btn-confirm-save-perm"));
            template.Type = Button.ButtonType.Submit;
            template.Text = Builder.GetLanguageString("button_SaveChanges");
            template.Style = Button.ButtonStyle.Success;
            template.Icon = LineAwesomeIcon.Save_Regular;

            SetButton(ButtonSlot.ActionOne, template);

            // Relies on base.InitButtons having already placed a button in ActionFive. This line
            // only changes that button's text, so it must stay after the base call.
            Buttons[ButtonSlot.ActionFive].Text = Builder.GetLanguageString("action_Cancel");
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;

            if (!(UserObject.Settings.HasFlag(FUserSettings.Admin)))
            {
                // The attempt is logged with the user's ID, domain and username before the request
                // is refused.
                HistoryLog.Security(UserObject.UserID, Builder.GetLanguageString("historyLog_Security_AttemptToSavePermissions", true), UserObject.Domain, UserObject.Username);
                return false;
            }

            return true;
        }

        protected override void WriteBody()
        {
            using (Div container = new Div(Builder.HTMLContent, new ComponentAttributes(classes: "p-2")))
            {
                //Confim
                using (Paragraph p = new Paragraph(Builder.HTMLContent))
                {
                    // The SmallNote is opened inside the paragraph, so the description is written
                    // as part of that same paragraph.
                    p.Append(Builder.GetLanguageString("saveContainerPermissions_AreYouSure"));

                    using (SmallNote note = new SmallNote(Builder.HTMLContent))
                    {
                        note.Append(Builder.GetLanguageString("saveContainerPermissions_AreYouSure_Desc"));
                    }
                }

                // Separates the confirmation text from the apply-to-children choice.
                Builder.HTMLContent.Append("<hr>");

                //Apply to children
                using (Div applyToChildDiv = new Div(Builder.HTMLContent))
                {
                    using (HeaderText applyToChildTitle = new HeaderText(Builder.HTMLContent, 4))
                    {
                        applyToChildTitle.Append(Builder.GetLanguageString("saveContainerPermissions_ApplyToChildren_Title"));
                    }

                    using (SmallNote applyToChildDesc = new SmallNote(Builder.HTMLContent, new ComponentAttributes(classes: "mb-2")))
                    {
                        applyToChildDesc.Append(Builder.GetLanguageString("saveContainerPermissions_ApplyToChildren_Desc"));
                    }

                    using (RadioGroup applyToChild = new RadioGroup(Builder.HTMLContent, new ComponentAttributes(id: "rg-apply-to-children", name: "rg-apply-to-children")))
                    {
                        // Each radio's value is the enum member cast to int and turned into a
                        // string, so renumbering ApplyToChildrenMode changes the values this form
                        // posts. DoNotApply is the only option given true as the fourth argument,
                        // and the only one passed a fifth argument.
                        applyToChild.AddRadio(((int)ApplyToChildren.DoNotApply).ToString(), Builder.GetLanguageString("saveContainerPermissions_ATCDoNotApply"), Builder.GetLanguageString("saveContainerPermissions_ATCDoNotApply_Desc"), true, false);
                        applyToChild.AddRadio(((int)ApplyToChildren.Additive).ToString(), Builder.GetLanguageString("saveContainerPermissions_ATCAdditive"), Builder.GetLanguageString("saveContainerPermissions_ATCAdditive_Desc"), false);
                        applyToChild.AddRadio(((int)ApplyToChildren.Replace).ToString(), Builder.GetLanguageString("saveContainerPermissions_ATRReplace"), Builder.GetLanguageString("saveContainerPermissions_ATRReplace_Desc"), false);
                    }
                }
            }
        }
    }
}
