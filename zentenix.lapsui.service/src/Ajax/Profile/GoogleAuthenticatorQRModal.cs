/*
 * Modal form for setting up authenticator-app two-factor sign-in. It shows a QR provisioning link
 * and a manual entry code for one key. The same key is also placed Base64-encoded in a hidden
 * field of the form. If the user already has a key it is shown again; if not, a fresh key is
 * generated each time the body is written. Every view therefore gives a new key until one is
 * stored for the user.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;
using zentenix.lapsui.service.TwoFactor;
using System;
using System.Linq;

namespace zentenix.lapsui.service.Ajax.Profile
{
    [DResourceAttr("google-auth-qr.html")]
    internal class GoogleAuthenticatorQRModal : DynamicBootstrapWindowEx
    {
        public GoogleAuthenticatorQRModal() : base("google-auth-qr", false)
        {
        }

        public override void Initialize()
        {
            base.Initialize();
            this.Title = this.Builder.GetLanguageString("twoFactorQRCode_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();
            this.FormAttributes.ID = "frm-google-auth-qr";
        }

        protected override void InitButtons()
        {
            base.InitButtons();
            Button btn = new Button(this.Builder.HTMLContent, new ComponentAttributes("btn-gaqr-sub"));
            btn.Type = Button.ButtonType.SUBMIT;
            btn.Text = this.Builder.GetLanguageString("twoFactorQRCode_Activate");
            btn.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.QRCode;
            btn.Style = Button.ButtonStyle.SUCCESS;
            SetButton(ButtonSlot.SUBMIT, btn);

            // The cancel slot is filled by base.InitButtons; only its text is replaced here.
            this.Buttons[ButtonSlot.CANCEL].Text = this.Builder.GetLanguageString("action_Cancel");
        }

      

        protected override void WriteBody()
        {
            using (Div div = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "mb-4" })))
            {
                div.Append(Builder.GetLanguageString("twoFactorQRCode_ScanQRCodeOrEnterKey"));
            }

            // The QR link, the manual code and the hidden field all come from this single key, so
            // whichever one the user enters into the app matches the value the form carries.
            byte[] key = null;
            if (this.UserObject.TwoFactorKey == null)
            {
                // Generate a new key if the user doesn't already have one
                key = GoogleAuthenticatorHandler.GenerateKey();
            }
            else
            {
                key = this.UserObject.TwoFactorKey;
            }

            // Base64 turns the raw key bytes into form-safe text; for example, 3 bytes become 4
            // characters. The field is named tfa-new-key.
            using (Input txtKey = new Input(Builder.HTMLContent, Input.InputType.HIDDEN, new ComponentAttributes(null, "tfa-new-key")))
            {
                string base64Key = Convert.ToBase64String(key);
                txtKey.Value = base64Key;
            }

            using (HeaderText lblQR = new HeaderText(Builder.HTMLContent, 5))
            {
                lblQR.Append(Builder.GetLanguageString("twoFactorQRCode_QRCode"));
            }

            // The provisioning URL goes into the container's data-key attribute instead of being
            // written as visible content.
            using (DivDeferred divQR = new DivDeferred(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "qr-code-container text-center" })))
            {
                string qrCodeUrl = GoogleAuthenticatorHandler.GetQRCodeProvisionUrl(this.UserObject.Username, key);
                divQR.Attributes.AddCustomAttribute("data-key", qrCodeUrl);
            }

            using (HeaderText lblManual = new HeaderText(Builder.HTMLContent, 5))
            {
                lblManual.Append(Builder.GetLanguageString("twoFactorQRCode_ManualCode"));
            }

            using (HeaderText lblCode = new HeaderText(Builder.HTMLContent, 4, new ComponentAttributes(null, null, new string[] { "text-center" })))
            {
                lblCode.Append(GoogleAuthenticatorHandler.GetManualCode(key));
            }

            using(SmallNote note = new SmallNote(Builder.HTMLContent)) 
            {
                // A blank configured identifier falls back to "OVERLAPS", which fills the language
                // string's first format slot.
                string identifier = Security.GoogleAuthenticationIdentifier;
                if(string.IsNullOrWhiteSpace(identifier))
                {
                    identifier = "OVERLAPS";
                }
                note.AppendFormat(Builder.GetLanguageString("twoFactor_IdentifiedAs"), identifier);
            }
        }

      
    }
}
