/*
 * Modal form for turning off authenticator-app two-factor sign-in for the current user. It asks
 * for the current six-digit code, one digit per box. Initialize must run before the buttons and
 * body are built, because both read UserObject, which base.Initialize fills. When the user has no
 * two-factor key, the body says so and the submit button is disabled.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components;
using zentenix.resourcemanager;
using zentenix.lapsui.service.TwoFactor;
using System;

namespace zentenix.lapsui.service.Ajax.Profile
{
    [DResourceAttr("google-auth-disable.html")]
    internal class GoogleAuthenticatorDisableModal : DynamicBootstrapWindowEx
    {
        public GoogleAuthenticatorDisableModal() : base("google-auth-disable", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.Title = this.Builder.GetLanguageString("action_DisableTwoFactor");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            // The form ID is fixed so that script outside this class can find the form and read
            // the sitfa-1 to sitfa-6 fields.
            this.FormAttributes.ID = "frm-google-auth-disable";
        }

        protected override void InitButtons() 
        {
            // The base call has to come first: it fills the button slots, and the cancel button's
            // text is then set on the slot it created.
            base.InitButtons();
            Button btn = new Button(this.Builder.HTMLContent, new ComponentAttributes("btn-gadisable-sub"));
            btn.Type = Button.ButtonType.SUBMIT;
            btn.Text = this.Builder.GetLanguageString("action_DisableTwoFactor");
            btn.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.UserLock;
            btn.Style = Button.ButtonStyle.DANGER;
            SetButton(ButtonSlot.SUBMIT, btn);

            // The submit button is disabled when there is no user or no stored key, so nothing can
            // be submitted for an account that has no two-factor sign-in.
            if(this.UserObject == null || this.UserObject.TwoFactorKey == null)
            {
                btn.Attributes.Disable();
            }

            this.Buttons[ButtonSlot.CANCEL].Text = this.Builder.GetLanguageString("action_Cancel");
        }

        protected override void WriteBody()
        {
            using (Div div = new Div(Builder.HTMLContent))
            {
                // With no key, only the "already disabled" message is written; returning inside
                // the using block still disposes the div.
                if(this.UserObject.TwoFactorKey == null)
                {
                    div.Append(Builder.GetLanguageString("disableTwoFactor_AlreadyDisabled"));
                    return;
                }

                div.Append(Builder.GetLanguageString("disableTwoFactor_ToDisableEnterCurrentCode"));

                // The label is visible only to screen readers (sr-only); every digit box points to
                // it through aria-labelledby, so all six boxes share one accessible name.
                using (Label lbl = new Label(Builder.HTMLContent, null, new ComponentAttributes("lbl-tfa-disable-code",null,new string[] { "sr-only" })))
                {
                    lbl.Append(Builder.GetLanguageString("twoFactor_Token"));
                }

                using (Div divGroup = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "tfa-group" })))
                {
                    // This builds six boxes, with IDs and names sitfa-1 to sitfa-6. Each box takes
                    // one digit (maxlength 1, pattern [0-9]) and is required, so all six digits
                    // must be filled before the browser submits. Only the first box gets
                    // autofocus.
                    for (int i = 1; i <= 6; i++)
                    {
                        using (Input txt = new Input(Builder.HTMLContent, Input.InputType.NUMBER, new ComponentAttributes("sitfa-" + i, "sitfa-" + i)))
                        {
                            txt.Required();
                            txt.AppendFormControlClass = false;
                            txt.Attributes.AddCustomAttribute("maxlength", "1");
                            txt.Attributes.AddCustomAttribute("pattern", "[0-9]");
                            txt.Attributes.AddCustomAttribute("aria-labelledby", "lbl-tfa-disable-code");
                            if (i == 1)
                            {
                                txt.Attributes.AddCustomAttribute("autofocus");
                            }
                            txt.Placeholder = "0";
                            // The OTP autocomplete hint lets browsers and password managers offer
                            // the one-time code.
                            txt.Autocomplete = AutoCompleteValues.OTP;
                        }
                    }
                }

                using (SmallNote note = new SmallNote(Builder.HTMLContent))
                {
                    note.Append(Builder.GetLanguageString("twoFactor_NoAuthenticator"));
                }

            }
        }
    }
}
