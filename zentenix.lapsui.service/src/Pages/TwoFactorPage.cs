/*
 * Renders the two-factor step, choosing one of three views. A user who already has a key gets a
 * code-entry form. A user without a key gets an enrolment form when two-factor is enforced.
 * Otherwise an error card is shown. The output goes into a local StringBuilder, which is added as
 * the page content in a finally block. Markup written before an exception therefore still reaches
 * the page, and the exception still propagates. The helper methods write into that same builder,
 * along with the container whose horizontal rules they add.
 */
using System;
using System.Linq;
using System.Text;

using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;

using zentenix.lapsui.db;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.TwoFactor;
using zentenix.resourcemanager;
using zentenix.http.Components.Icons;

using Forms = zentenix.http.Components.Forms;

namespace zentenix.lapsui.service.Pages
{
    /// <summary>
    /// Uses the shared index.html template and builds its own markup rather than writing to
    /// Builder.HTMLContent.
    /// </summary>
    internal class TwoFactorPage : TemplatePage
    {
        public TwoFactorPage() : base()
        {
            base.TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();

            // Sets the localised two-factor title after the base initialisation.
            base.PageTitle = base.Builder.GetLanguageString("pages_TFA_Title");
        }

        
        public override void BuildHTML()
        {
            var htmlBuilder = new StringBuilder();

            try
            {
                // The navbar gets no session or user and no current page, since the user is still
                // in the login flow.
                using (var mainNav = new MainNavbar(htmlBuilder, null, null, MainNavbar.Pages.NotApplicable))
                {
                }

                using (var loginPanel = new Main(htmlBuilder, new ComponentAttributes(classes: "login-prompt")))
                {
                    using (var tfaContainer = new Div(htmlBuilder, new ComponentAttributes(classes: "login-container box-shadow")))
                    {
                        // An existing key takes precedence. The enforcement setting only matters
                        // for a user who has no key yet.
                        if (UserObject.TwoFactorKey != null)
                        {
                            TwoFactorLoginPage(htmlBuilder, tfaContainer);
                        }
                        else if (Security.EnforceTwoFactorAuthentication)
                        {
                            TwoFactorEnforcedEnablePage(htmlBuilder, tfaContainer);
                        }
                        else
                        {
                            // Reached when the user has no key and two-factor is not enforced, so
                            // neither form applies.
                            using (Card errorCard = new Card(htmlBuilder))
                            {
                                errorCard.BackgroundColour = BootstrapColour.Danger;
                                errorCard.ForegroundColour = BootstrapColour.Light;
                                errorCard.Title = base.Builder.GetLanguageString("error_AnErrorOccurred");
                                errorCard.Append(base.Builder.GetLanguageString("twoFactor_ConfigurationError"));
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs even if a branch above throws, so the content section is always registered
                // with whatever was written.
                base.AddPageSection("<!--CONTENT-->", htmlBuilder.ToString(), true);
            }
        }


        /// <summary>
        /// Builds the code-entry view: a heading, a description, then a form with six digit boxes.
        /// It adds a remember-device option when caching is allowed, plus confirm and cancel
        /// controls.
        /// </summary>
        private void TwoFactorLoginPage(StringBuilder htmlBuilder, Div tfaContainer)
        {
            using (var header = new HeaderText(htmlBuilder, 2))
            {
                header.Append(base.Builder.GetLanguageString("twoFactor_Title"));
            }

            tfaContainer.AppendHorizRule();

            using (var desc = new Paragraph(htmlBuilder))
            {
                desc.Append(base.Builder.GetLanguageString("twoFactor_Login_Desc"));
            }

            using (var form = new Form(htmlBuilder, new FormAttributes(id: "tfa-form")))
            {
                form.AutoComplete = false;
                form.Initialise();

                // A screen-reader-only label. All six digit inputs point to it through
                // aria-labelledby.
                using (var tfaPromptLabel = new Label(htmlBuilder, null, new ComponentAttributes(id: "lbl-sitfa", classes: "sr-only")))
                {
                    tfaPromptLabel.Append(base.Builder.GetLanguageString("twoFactor_AuthCode"));
                }

                using (new Div(htmlBuilder, new ComponentAttributes(classes: "tfa-group")))
                {
                    // Produces six inputs named sitfa-1 through sitfa-6, one per digit of the
                    // code.
                    for (int i = 1; i <= 6; i++)
                    {
                        this.tfaInput(htmlBuilder, i);
                    }
                }

                using (var desc = new SmallNote(htmlBuilder))
                {
                    desc.Append(base.Builder.GetLanguageString("twoFactor_NoAuthenticator"));
                }

                // The remember-device option appears only for a positive cache length. Zero or a
                // negative value hides it.
                if (Security.MaxTwoFactorAuthenticationCacheDays > 0)
                {
                    using (var cardContainer = new Card(htmlBuilder, new ComponentAttributes(classes: "mt-4")))
                    {
                        cardContainer.Initialise();

                        using (var checkbox = new Checkbox(htmlBuilder, new ComponentAttributes("cb-tfa-remember", "cb-tfa-remember")))
                        {
                            checkbox.Label = base.Builder.GetLanguageString("twoFactor_RememberDevice");

                            // Exactly one day uses its own wording. Any other count is formatted
                            // into the plural string, so 30 fills its placeholder with 30.
                            if (Security.MaxTwoFactorAuthenticationCacheDays == 1)
                            {
                                checkbox.AppendNote(base.Builder.GetLanguageString("twoFactor_RememberDevice_Desc_1"));
                            }
                            else
                            {
                                checkbox.AppendNote(string.Format(base.Builder.GetLanguageString("twoFactor_RememberDevice_Desc"), Security.MaxTwoFactorAuthenticationCacheDays));
                            }
                        }
                    }
                }

                tfaContainer.AppendHorizRule();

                using (var btnContainer = new Div(htmlBuilder, new ComponentAttributes(classes: "text-right")))
                {
                    using (var loginBtn = new Forms.Button(htmlBuilder, new ComponentAttributes(id: "si-submit", classes: "btn-tfa mr-2")))
                    {
                        loginBtn.Type = Forms.Button.ButtonType.Submit;
                        loginBtn.Style = Forms.Button.ButtonStyle.Primary;
                        loginBtn.Icon = LineAwesomeIcon.SignInAlt;
                        loginBtn.Text = base.Builder.GetLanguageString("action_Confirm");
                    }

                    // The session value defaults to 0. When it equals 1, Cancel is a plain button
                    // with id si-tfa-cancel instead of a logout link.
                    if (base.Builder.Session.GetSessionProperty("tfa-first-attempt", 0) == 1)
                    {
                        using (var cancelProcessBtn = new Forms.Button(htmlBuilder, new ComponentAttributes(id: "si-tfa-cancel")))
                        {
                            cancelProcessBtn.Type = Forms.Button.ButtonType.Button;
                            cancelProcessBtn.Style = Forms.Button.ButtonStyle.Secondary;
                            cancelProcessBtn.Icon = LineAwesomeIcon.TimesCircle;
                            cancelProcessBtn.Text = base.Builder.GetLanguageString("action_Cancel");
                        }
                    }
                    else
                    {
                        // True when integrated authentication is in use or forced. It selects the
                        // wia-logout class over user-logout on the cancel link.
                        bool iwa = base.Builder.Session.UseIntegratedAuthentication || base.Builder.Session.IntegratedAuthenticationForced;

                        // Cancel leaves the flow through /?logout=1 instead of returning to an
                        // earlier step.
                        using (var cancelLoginBtn = new Anchor(htmlBuilder, "/?logout=1", LineAwesomeIcon.SignOutAlt, new ComponentAttributes(classes: "btn btn-outline-secondary " + (iwa ? "wia-logout" : "user-logout"))))
                        {
                            cancelLoginBtn.Append(base.Builder.GetLanguageString("action_Cancel"));
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Builds the enforced enrolment view. A fresh key is shown as a QR provisioning URL and as
        /// a manual code. The same key is posted back in a hidden field, so activation uses the key
        /// the user scanned.
        /// </summary>
        private void TwoFactorEnforcedEnablePage(StringBuilder htmlBuilder, Div tfaContainer)
        {
            using (var header = new HeaderText(htmlBuilder, 2))
            {
                header.Append(base.Builder.GetLanguageString("twoFactorQRCode_Title"));
            }

            tfaContainer.AppendHorizRule();

            using (var desc = new Paragraph(htmlBuilder))
            {
                desc.Append(base.Builder.GetLanguageString("twoFactorQRCode_Enforced"));
            }

            using (var form = new Form(htmlBuilder, new FormAttributes(id: "tfa-qr-form")))
            {
                form.AutoComplete = false;
                form.Initialise();

                using (var desc = new Div(htmlBuilder, new ComponentAttributes(classes: "mb-4")))
                {
                    desc.Append(base.Builder.GetLanguageString("twoFactorQRCode_ScanQRCodeOrEnterKey"));
                }

                //generate new key
                var key = GoogleAuthenticatorHandler.GenerateKey();

                //store key in form
                using (var prompt = new Input(htmlBuilder, Input.InputType.Hidden, new ComponentAttributes(id: "tfa-new-key", name: "tfa-new-key")))
                {
                    // The raw key bytes become Base64 text for the hidden tfa-new-key field.
                    string keyStr = Convert.ToBase64String(key);
                    prompt.Value = keyStr;
                }

                //display QR code
                using (var qaCodeH = new HeaderText(htmlBuilder, 5))
                {
                    qaCodeH.Append(base.Builder.GetLanguageString("twoFactorQRCode_QRCode"));
                }

                using (var c = new Div(htmlBuilder, new ComponentAttributes(classes: "text-center")))
                {
                    using (var qrCode = new DivDeferred(htmlBuilder, new ComponentAttributes(classes: "qr-code-container")))
                    {
                        qrCode.Attributes.Title = base.Builder.GetLanguageString("twoFactorQRCode_QRCode_Google");
                        // The provisioning URL built from the username and key is put in the
                        // data-key attribute of a deferred container.
                        qrCode.Attributes.AddCustomAttribute("data-key", GoogleAuthenticatorHandler.GetQRCodeProvisionUrl(UserObject.Username, key));
                    }
                }

                //display text code
                using (var textH = new HeaderText(htmlBuilder, 5))
                {
                    textH.Append(base.Builder.GetLanguageString("twoFactorQRCode_ManualCode"));
                }
                using (var manualCodeContainer = new HeaderText(htmlBuilder, 4, new ComponentAttributes(classes: "text-center")))
                {
                    // The manual code is derived from the same key as the QR URL, so both set up
                    // the same authenticator entry.
                    manualCodeContainer.Append(GoogleAuthenticatorHandler.GetManualCode(key));
                }

                using (var descri = new SmallNote(htmlBuilder))
                {
                    // A blank or whitespace configured identifier falls back to OVERLAPS in the
                    // note shown to the user.
                    string identity = zentenix.lapsui.configuration.Security.GoogleAuthenticationIdentifier;

                    if (string.IsNullOrWhiteSpace(identity))
                    {
                        identity = "OVERLAPS";
                    }


                    descri.AppendFormat(base.Builder.GetLanguageString("twoFactor_IdentifiedAs"), identity);
                }

                tfaContainer.AppendHorizRule();

                using (var submitSpan = new Div(htmlBuilder, new ComponentAttributes(classes: "text-right")))
                {
                    using (var submitBtn = new Forms.Button(htmlBuilder, new ComponentAttributes(id: "si-submit", classes: "btn-tfa")))
                    {
                        submitBtn.Type = Forms.Button.ButtonType.Submit;
                        submitBtn.Style = Forms.Button.ButtonStyle.Primary;
                        submitBtn.Icon = LineAwesomeIcon.Check;
                        submitBtn.Text = base.Builder.GetLanguageString("twoFactorQRCode_Activate");
                    }

                    // Unlike the login view, Cancel here is always the logout link, with no
                    // integrated-authentication class.
                    using (var cancelLoginBtn = new Anchor(htmlBuilder, "/?logout=1", LineAwesomeIcon.SignOutAlt, new ComponentAttributes(classes: "btn btn-outline-secondary ml-2")))
                    {
                        cancelLoginBtn.Append(base.Builder.GetLanguageString("action_Cancel"));
                    }
                }
            }
        }


        /// <summary>
        /// Writes one required single-digit box. Its id and name come from the position, so number
        /// 3 gives sitfa-3.
        /// </summary>
        private void tfaInput(StringBuilder htmlBuilder, int number)
        {
            string fieldId = string.Format("sitfa-{0}", number);
            
            using (var prompt = new Input(htmlBuilder, Input.InputType.Number, new ComponentAttributes(id: fieldId, name: fieldId)))
            {
                // one-time-code autocomplete, a maximum length of 1 and the [0-9] pattern together
                // hold each box to a single digit.
                prompt.Autocomplete = AutoCompleteValues.OneTimeCode;
                prompt.MaxLength = 1;
                prompt.Attributes.AddCustomAttribute("pattern", "[0-9]");
                prompt.Attributes.AddCustomAttribute("aria-labelledby", "lbl-sitfa");

                // Only the first box gets autofocus, so typing starts at the first digit.
                if (number == 1)
                {
                    prompt.Attributes.AddCustomAttribute("autofocus");
                }

                prompt.Placeholder = "0";
                prompt.Required();
            }
        }
    }
}
