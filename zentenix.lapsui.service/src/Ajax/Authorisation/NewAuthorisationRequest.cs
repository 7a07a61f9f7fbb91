/*
 * Renders the form a user fills in to ask for authorisation before a computer password is read or
 * reset. ProcessPreAuthInputs finds the cached computer entry for the posted ID in the
 * AuthorisationRequired state for the current user. Authorized accepts the window only when that
 * entry exists and still has that status. WriteBody echoes the entry's UniqueId in a hidden field,
 * picks reset or read wording from the entry's Mode flags, and adds a justification text area. The
 * slot 1 submit button posts it all with form frm-laps-new-auth-req.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Utilities;
using System;
using System.Linq;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("computer-new-auth-req.html")]
    class NewAuthorisationRequest : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Set in ProcessPreAuthInputs. WriteBody dereferences it without a null check, so it
        /// relies on Authorized having refused a null value.
        /// </summary>
        ComputerPostInfo computerInfo;

        public NewAuthorisationRequest() : base("modal-laps-new-auth-req", false)
        {
            
        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("authorisationRequestNew_Title");
        }


        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            computerInfo = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.AuthorisationRequired, UserObject.UserID, false);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;
            if (computerInfo == null)
                return false;
            if (computerInfo.UPStatus != ComputerPostInfo.UserPasswordStatus.AuthorisationRequired)
                return false;
            return true;
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            FormAttributes.ID = "frm-laps-new-auth-req";
        }

        protected override void InitButtons()
        {
            // The only button: it replaces slot 1 without calling base.InitButtons, and as a
            // submit button it posts the form.
            Button requestButton = new Button(Builder.HTMLContent, new ComponentAttributes("btn-reqauth"));
            requestButton.Type = Button.ButtonType.Submit;
            requestButton.Attributes.Name = "btn-reqauth";
            requestButton.Text = Builder.GetLanguageString("button_RequestAuthorisation");
            requestButton.Icon = Icons.LineAwesomeIcon.Check_Solid;
            requestButton.Style = Button.ButtonStyle.Primary;

            SetButton(ButtonSlot.Slot1, requestButton);
        }

        protected override void WriteBody()
        {
            // Writes the entry's UniqueId under the name request, so the submitted form carries
            // the same computer entry's id.
            AddHiddenInput("request", computerInfo.UniqueId, "clpw-ar-request");

            using (Div info = new Div(Builder.HTMLContent))
            {
                // The PasswordResetRequest bit selects the reset wording; any Mode without that
                // bit gets the read wording, here and for the label below.
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
                {
                    info.Append("<p>" + Builder.GetLanguageString("passwordReset_Request_Desc") + "</p>");
                    info.Append("<p>" + Builder.GetLanguageString("passwordReset_Request_Desc_2") + "</p>");
                }
                else
                {
                    info.Append("<p>" + Builder.GetLanguageString("passwordRead_Request_Desc") + "</p>");
                    info.Append("<p>" + Builder.GetLanguageString("passwordRead_Request_Desc_2") + "</p>");
                }
            }

            using (FormGroup fg = new FormGroup(Builder.HTMLContent))
            {
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
                    fg.AddLabel("clpw-ar-j", Builder.GetLanguageString("passwordReset_Request_Justification"), false);
                else
                    fg.AddLabel("clpw-ar-j", Builder.GetLanguageString("passwordRead_Request_Justification"), false);
                fg.Initialise();

                using (TextArea justif = new TextArea(Builder.HTMLContent, new ComponentAttributes("clpw-ar-j", "clpw-ar-j")))
                {
                    // Input is capped at 500 characters. The field is required only when
                    // AuthorisationRequestMinChars is positive; for example, a setting of 0 leaves
                    // it optional.
                    justif.MaxLength = 500;
                    if (Security.AuthorisationRequestMinChars > 0)
                        justif.Required();
                }
                
            }
        }
    }


}
