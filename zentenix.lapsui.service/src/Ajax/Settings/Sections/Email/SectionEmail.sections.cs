/*
 * Builds each card of the email settings form from the stored email configuration, and each field
 * gets a matching id and name. The current Email.Service decides which radio is checked, which
 * inputs are disabled and whether a stored password is shown as a placeholder. Values come from
 * Email, EmailSMTP and EmailPUDF. Stored nulls and whitespace become empty input values, so inputs
 * never hold null. The methods are called from BuildHTML in page order, and each one writes one
 * card into Builder.HTMLContent.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.lapsui.configuration;
using zentenix.lapsui.email;
using System;
using System.Linq;
using System.Net.Http;
using System.Web;
using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Email
{
	using Email = zentenix.lapsui.configuration.Email;

	internal partial class SectionEmail
	{
        /// <summary>
        /// Writes one inline radio and its label. The target string is used for the radio's value
        /// and, with "-rad" appended, for its id. For example, target "smtp" gives id "smtp-rad"
        /// and value "smtp".
        /// </summary>
        private void addServiceRadio(string target, string label, Email.EmailServiceType serviceType)
        {
            using (Div div = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "form-check form-check-inline" })))
            {
                // Every radio shares the name "ems-service", so the browser allows only one of the
                // three to be selected at a time.
                using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Radio, new ComponentAttributes(id: target + "-rad", name: "ems-service", classList: new string[] { "form-check-input tab-radio-control" })))
                {
                    input.Value = target;
                    // The radio is checked only when its service type equals the stored service,
                    // so exactly one of the three radios starts checked.
                    if (Email.Service == serviceType) input.Attributes.AddCustomAttribute("checked", "checked");
                }
                
                // The label targets the radio's id, so clicking the text selects the radio.
                using (Label label0 = new Label(this.Builder.HTMLContent, target + "-rad", new ComponentAttributes(classList: new string[] { "form-check-label" })))
                {
                    label0.Append(label);
                };
            };
        }

        #region Controls
        /// <summary>
        /// Always rendered first, whatever the service. It offers the three service choices in the
        /// fixed order Disabled, SMTP, Pickup.
        /// </summary>
        private void SectionHeader()
        {
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-server\"></i> " + this.Builder.GetLanguageString("settings_Email_Title"));
                }

                addServiceRadio("disabled", this.Builder.GetLanguageString("label_Disabled"), Email.EmailServiceType.Disabled);
                addServiceRadio("smtp", this.Builder.GetLanguageString("label_SMTP"), Email.EmailServiceType.SMTP);
                addServiceRadio("pickup", this.Builder.GetLanguageString("label_PickupDropFolder"), Email.EmailServiceType.PickupDropFolder);
            }
        }

        /// <summary>
        /// Renders the link-URL field used by both the SMTP and pickup services.
        /// </summary>
        private void SectionSiteURL()
        {
            // Adds the Bootstrap "d-none" class, which hides the card, when the service is
            // Disabled. Otherwise the class string ends in an empty value.
            string cname = Email.Service == Email.EmailServiceType.Disabled ? "d-none" : "";
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft " + cname })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-external-link-alt\"></i> " + this.Builder.GetLanguageString("settings_Email_WebsiteLink"));
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-url"))
                    {
                        label.Append(this.Builder.GetLanguageString("settings_Email_OVERLAPS_URL"));
                    }
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(id: "ems-url", name: "ems-url")))
                    {
                        // A null stored URL becomes an empty input.
                        input.Value = Email.WebsiteURL ?? "";
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_OVERLAPS_URL_Desc"));
                    }
                }
            };
        }

        /// <summary>
        /// Renders the host, port and encryption inputs. All three are disabled unless SMTP is the
        /// stored service.
        /// </summary>
        private void SectionSMTPServer()
        {
            bool enabled = Email.Service == Email.EmailServiceType.SMTP;
            // SMTP Server
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-server\"></i> " + this.Builder.GetLanguageString("settings_Email_SMTP_Server"));
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-host"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_SMTP_Hostname"));
                    }
                    string hostname = "";
                    // A null, empty or whitespace-only stored server name is shown as an empty
                    // input.
                    if (!string.IsNullOrWhiteSpace(EmailSMTP.SMTPServer))  hostname = EmailSMTP.SMTPServer;

                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, hostname, new ComponentAttributes(id: "ems-host", name: "ems-host")))
                    {
                        input.Required();
                        if (!enabled) input.Disabled();
                    }
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-port"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_SMTP_Port"));
                    }
                    // The port is shown as its numeric text, for example 25 becomes "25".
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Number, EmailSMTP.SMTPPort.ToString(), new ComponentAttributes(id: "ems-port", name: "ems-port")))
                    {
                        input.Required();
                        if (!enabled) input.Disabled();
                    }
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-ssl"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_SMTP_SSL"));
                    }
                    using (Select select = new Select(this.Builder.HTMLContent, new ComponentAttributes("ems-ssl", "ems-ssl")))
                    {
                        // SSL
                        int selected = 0;
                        // Maps the stored encryption method to a position in the option list. A
                        // value matching none of the four cases leaves selected at 0, which
                        // selects "auto".
                        switch (EmailSMTP.ConnectionEncryption)
                        {
                            case EmailSMTP.EncryptionMethod.Auto: selected = 0; break;
                            case EmailSMTP.EncryptionMethod.Implicit: selected = 1; break;
                            // For example, StartTLS gives 2, which marks the third option,
                            // "tlsonly", as selected.
                            case EmailSMTP.EncryptionMethod.StartTLS: selected = 2; break;
                            case EmailSMTP.EncryptionMethod.Disabled: selected = 3; break;
                        }
                        if (!enabled) select.Disabled();
                        // The option order and the index numbers above must stay aligned. Each
                        // option is selected only when its index equals selected.
                        select.AddItem("auto", this.Builder.GetLanguageString("settings_Email_SMTP_SSL_Auto"), selected == 0, false);
                        select.AddItem("sslortls", this.Builder.GetLanguageString("settings_Email_SMTP_SSL_SSLorTLS"), selected == 1, false);
                        select.AddItem("tlsonly", this.Builder.GetLanguageString("settings_Email_SMTP_SSL_TLSOnly"), selected == 2, false);
                        select.AddItem("none", this.Builder.GetLanguageString("settings_Email_SMTP_SSL_None"), selected == 3, false);
                    }                    
                }
            }
        }

        /// <summary>
        /// Renders the SMTP username and password inputs, both disabled unless SMTP is the stored
        /// service.
        /// </summary>
        private void SectionSMTPCredentials()
        {
            bool enabled = Email.Service == Email.EmailServiceType.SMTP;
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-address-card\"></i> " + this.Builder.GetLanguageString("settings_Email_Credentials"));
                }

                string username = "";
                string password = "";
                // Both outputs start as empty strings before the call, and only the values the
                // call returns are used below.
                EmailSMTP.GetSMTPCredentials(out username, out password);
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-smtp-u"))
                    {
                        label.Append(this.Builder.GetLanguageString("settings_Email_Credentials_Username"));
                    }
                    // The stored username is shown as it is. Autocomplete is turned off so the
                    // browser does not fill in its own saved values.
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, username, new ComponentAttributes(id: "ems-smtp-u", name: "ems-smtp-u")))
                    {
                        input.Autocomplete = AutoCompleteValues.Off;
                        if (!enabled) input.Disabled();
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_Sender_Credentials_Username_Desc"));
                    }
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-smtp-p"))
                    {
                        label.Append(this.Builder.GetLanguageString("settings_Email_Credentials_Password"));
                    }
                    // The password input starts empty. When enabled and a password is stored, it
                    // gets the placeholder constant instead of the secret. When disabled, it stays
                    // empty even if a password is stored.
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Password, "", new ComponentAttributes(id: "ems-smtp-p", name: "ems-smtp-p")))
                    {
                        input.Autocomplete = AutoCompleteValues.Off;
                        if (!enabled) input.Disabled();
                        else if (!string.IsNullOrEmpty(password)) input.Value = SMTP_PASSWORD_PLACEHOLDER;
                    }
                }
            }
        }

        /// <summary>
        /// Renders the sender address, display name and recipient domains inputs, shared by both
        /// delivery services.
        /// </summary>
        private void SectionOptions()
        {
            // Unlike the SMTP-only cards, these inputs stay enabled for both SMTP and the pickup
            // folder.
            bool enabled = Email.Service != Email.EmailServiceType.Disabled;
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-envelope\"></i> " + this.Builder.GetLanguageString("settings_Email_Sender_Options"));
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-from-email"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_Sender_Address"));
                    }
                    // The sender address and display name inputs are marked required, and a null
                    // stored value becomes an empty input.
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, Email.FromEmail ?? "", new ComponentAttributes(id: "ems-from-email", name: "ems-from-email")))
                    {
                        input.Required();
                        if (!enabled) input.Disabled();                        
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_Sender_Address_Desc"));
                    }
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-from-name"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_Sender_DisplayName"));
                    }
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, Email.FromName ?? "", new ComponentAttributes(id: "ems-from-name", name: "ems-from-name")))
                    {
                        input.Required();
                        if (!enabled) input.Disabled();
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_Sender_DisplayName_Desc"));
                    }
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-recip-domains"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_Sender_Recipients"));
                    }

                    // The recipient domains setting is written into a single text input as one
                    // string, with null shown as empty.
                    string domains = Email.AuthorisedRecipientDomains;
                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, domains ?? "", new ComponentAttributes(id: "ems-recip-domains", name: "ems-recip-domains")))
                    {
                        if (!enabled) input.Disabled();
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_Sender_Recipients_Desc"));
                    }
                }
            }
        }

        /// <summary>
        /// Renders the pickup directory input, which is used only by the pickup drop folder
        /// service.
        /// </summary>
        private void SectionPickupDirectory()
        {
            // Pickup Drop Folder
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                {
                    header.Append("<i class=\"la la-folder\"></i> " + this.Builder.GetLanguageString("settings_Email_Pickup_Folder"));
                }
                using (FormGroup formGroup = new FormGroup(this.Builder.HTMLContent))
                {
                    using (Label label = new Label(this.Builder.HTMLContent, "ems-pickup-dir"))
                    {
                        label.Required();
                        label.Append(this.Builder.GetLanguageString("settings_Email_PickupDir_Folder"));
                    }
                    string folder = "";
                    // A null, empty or whitespace-only stored folder is shown as an empty input.
                    if (!string.IsNullOrWhiteSpace(EmailPUDF.PickupDirectoryFolder)) folder = EmailPUDF.PickupDirectoryFolder;

                    using (Input input = new Input(this.Builder.HTMLContent, Input.InputType.Text, folder, new ComponentAttributes(id: "ems-pickup-dir", name: "ems-pickup-dir")))
                    {
                        input.Required();
                        // This check compares against the service directly instead of an enabled
                        // flag, so the input is disabled for both Disabled and SMTP.
                        if (Email.Service != Email.EmailServiceType.PickupDropFolder) input.Disabled();
                    }
                    using (SmallNote note = new SmallNote(this.Builder.HTMLContent))
                    {
                        note.Append(this.Builder.GetLanguageString("settings_Email_PickupDir_Folder_Desc"));
                    }
                }
            }
        }

        /// <summary>
        /// Renders the action row. The test-email button depends on the service, while Save, Clear
        /// and Undo are always available.
        /// </summary>
        private void SectionControlButtons()
        {
            // Disabled is the only state with no delivery method, so it is the only state in which
            // the test button is disabled.
            bool enabled = Email.Service != Email.EmailServiceType.Disabled;
            using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
            {
                using (Div controlButtons = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "d-flex" })))
                {
                    // This is a plain button type, so clicking it does not submit the form.
                    using (Button btnTestEmail = new Button(this.Builder.HTMLContent, new ComponentAttributes(id: "ems-test-email", name: "ems-test-email-btn")))
                    {
                        btnTestEmail.Type = Button.ButtonType.Button;
                        btnTestEmail.Text = this.Builder.GetLanguageString("button_SendTestEmail");
                        btnTestEmail.Icon = LineAwesomeIcon.EnvelopePlus;
                        btnTestEmail.Style = Button.ButtonStyle.Info;
                        if (!enabled) btnTestEmail.Attributes.Disable();

                        // The Bootstrap "mr-auto" class takes up the free space in the flex row,
                        // pushing the buttons that follow to the right edge.
                        btnTestEmail.Attributes.AddClass("mr-auto");
                    }

                    // The only submit control. It has a name but no id, and it is never disabled.
                    using (Button btnSubmit = new Button(this.Builder.HTMLContent, new ComponentAttributes(name: "ems-submit")))
                    {
                        btnSubmit.Type = Button.ButtonType.Submit;
                        btnSubmit.Text = this.Builder.GetLanguageString("button_SaveChanges");
                        btnSubmit.Icon = LineAwesomeIcon.FloppyDisk;
                        btnSubmit.Style = Button.ButtonStyle.Primary;
                        btnSubmit.Attributes.AddClass("mr-1");
                    }

                    // Also a plain button type, so clicking it does not submit the form.
                    using (Button btnClear = new Button(this.Builder.HTMLContent, new ComponentAttributes(id: "ems-clear", name: "ems-clear-btn")))
                    {
                        btnClear.Type = Button.ButtonType.Button;
                        btnClear.Text = this.Builder.GetLanguageString("button_ClearSettings");
                        btnClear.Icon = LineAwesomeIcon.TimesCircle;
                        btnClear.Style = Button.ButtonStyle.Danger;
                        btnClear.Attributes.AddClass("mr-1");
                    }


                    // Rendered as a link styled as a button rather than a form control, so it
                    // navigates instead of submitting.
                    using (Anchor btnExit = new Anchor(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "btn btn-outline-secondary" })))
                    {
                        // Points back to this page's email section, so following it submits
                        // nothing and unsaved edits are lost.
                        btnExit.HREF = "config.html?section=email";
                        btnExit.Title = this.Builder.GetLanguageString("button_SettingsUndo_Title");
                        btnExit.Icon = LineAwesomeIcon.UndoSolid;
                        btnExit.Append(this.Builder.GetLanguageString("button_SettingsUndo"));
                    }
                }
            }
        }
        #endregion
    }
}
