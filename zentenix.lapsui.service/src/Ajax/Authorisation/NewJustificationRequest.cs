/*
 * Renders the form for recording a justification before a computer password is read or reset.
 * ProcessPreAuthInputs loads the cached computer entry for the posted ID in the
 * JustificationRequired state for the current user. Authorized allows the window only when that
 * entry exists with that status, which WriteBody depends on because it reads the entry without a
 * null check. The body is a single labelled text area whose label depends on the reset flag,
 * submitted by the slot 1 button in form frm-laps-new-just-req.
 */
using System;
using zentenix.http.Components;
using zentenix.http.DResource;
using zentenix.http.Components.Forms;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Utilities;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Authorisation
{
    [DResourceAttr("computer-new-just-req.html")]
    class NewJustificationRequest : DynamicBootstrapWindowEx
    {
        ComputerPostInfo computerInfo;

        public NewJustificationRequest() : base("modal-laps-new-just-req", false)
        {

        }

        public override void Initialize()
        {
            base.Initialize();
            Title = Builder.GetLanguageString("justificationRequest_Title");
        }

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            computerInfo = ComputerPostInfoCache.GetByPostId(Builder.RequestData, ComputerPostInfo.UserPasswordStatus.JustificationRequired, UserObject.UserID, false);
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return false;
            if (computerInfo == null)
                return false;
            if (computerInfo.UPStatus != ComputerPostInfo.UserPasswordStatus.JustificationRequired)
                return false;
            return true;
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            
            FormAttributes.ID = "frm-laps-new-just-req";
        }

        protected override void InitButtons()
        {
            // The only button: it is set in slot 1 without calling base.InitButtons, and its
            // submit type makes it post the justification.
            Button reqo = new Button(Builder.HTMLContent, new ComponentAttributes("btn-reqjust"));
            reqo.Type = Button.ButtonType.Submit;
            reqo.Attributes.Name = "btn-reqjust";
            reqo.Text = Builder.GetLanguageString("button_RecordJustification");
            reqo.Icon = Icons.LineAwesomeIcon.Check_Solid;
            reqo.Style = Button.ButtonStyle.Primary;
            
            SetButton(ButtonSlot.Slot1, reqo);
        }

        protected override void WriteBody()
        {
            using (FormGroup fg = new FormGroup(Builder.HTMLContent, new ComponentAttributes(null, null, "mt-0")))
            {
                // The PasswordResetRequest bit in Mode chooses the reset label; otherwise the
                // plain request label is used.
                if ((computerInfo.Mode & ComputerPostInfo.RequestFlags.PasswordResetRequest) == ComputerPostInfo.RequestFlags.PasswordResetRequest)
                    fg.AddLabel("clpw-cjr-j", Builder.GetLanguageString("newJustification_Reeset_Request_Justification"), true);
                else
                    fg.AddLabel("clpw-cjr-j", Builder.GetLanguageString("newJustification_Request_Justification"), true);
                fg.Initialise();

                using (TextArea justif = new TextArea(Builder.HTMLContent, new ComponentAttributes("clpw-cjr-j", "clpw-cjr-j")))
                {
                    // Limited to 500 characters, and required only while
                    // AuthorisationRequestMinChars is above 0.
                    justif.MaxLength = 500; 
                    if (Security.AuthorisationRequestMinChars > 0)
                        justif.Required();
                }

            }
        }
    }
}
