/*
 * Renders the host settings page as HTML, but only for users who hold the SettingsHost permission
 * flag. Authorized adds that flag check on top of the base check. BuildHTML then writes into the
 * shared Builder.HTMLContent in a fixed order: up to two warning cards first, then five settings
 * cards. Each card is filled by one private section method followed by addSubmitRevertButtons, so
 * every card ends with its own save and revert controls. Form fields are pre-filled from the
 * current WebHost and Security configuration values, so the page shows whatever is stored at the
 * moment it is built.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using System.Collections.Generic;
using System.Linq;
using WebHost = zentenix.lapsui.configuration.WebHost;
using UserSettingsFlag = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Settings
{
    /// <summary>
    /// A section containing the host (and web access) settings.
    /// </summary>
    [DResourceAttr("config-hostsettings.html", 1, 1)]
    class SectionHostSettings : AjaxResource
    {
        /// <summary>
        /// Creates a new host settings section.
        /// </summary>
        public SectionHostSettings()
        { }

        /// <summary>
        /// Checks the user has authorisation to access settings; and has access to settings related to the host.
        /// </summary>
        /// <returns>True if the current user can access this object; false otherwise.</returns>
        public override bool Authorized()
        {
            // The base check runs first. A user who fails it is refused even if they hold the host
            // flag.
            if (!base.Authorized())
                return false;

            // Masks the user's flags down to the SettingsHost bit; the result equals that bit only
            // when it is set. A user whose Settings combine SettingsHost with other bits passes. A
            // user who has every other bit but not that one is refused.
            if ((UserObject.Settings & UserSettingsFlag.SettingsHost) != UserSettingsFlag.SettingsHost)
                return false;

            return true;
        }

        /// <summary>
        /// Appends a horizontal rule and a pair of controls to the end of whatever card is
        /// currently being built. BuildHTML calls it once per card, so each card gets its own copy
        /// of the buttons.
        /// </summary>
        private void addSubmitRevertButtons()
        {
            Builder.HTMLContent.Append("<hr>");

            using (var buttonDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "form-buttons form-buttons-right" })))
            {
                // Save button...
                using (var save = new Button(Builder.HTMLContent))
                {
                    // Because this is a submit-type button, clicking it submits the form values
                    // instead of navigating away.
                    save.Type = Button.ButtonType.Submit;
                    save.Text = Builder.GetLanguageString("button_SaveChanges");
                    save.Icon = LineAwesomeIcon.Check;
                    save.Style = Button.ButtonStyle.Primary;
                    // The mr-1 class adds a small gap between the save button and the revert link
                    // that follows it.
                    save.Attributes.AddClass("mr-1");
                }

                // Revert button...
                using (var revert = new Anchor(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "btn btn-outline-secondary" })))
                {
                    // Reverting is a plain link back to the host section. That rebuilds the page
                    // with fields refilled from the stored configuration, so any unsaved edits in
                    // the browser are discarded.
                    revert.HREF = "config.html?section=host";
                    revert.Title = Builder.GetLanguageString("button_SettingsUndo_Title");
                    revert.Icon = LineAwesomeIcon.Undo;
                    revert.Append(Builder.GetLanguageString("button_SettingsUndo"));
                }
            }
        }

        /// <summary>
        /// Builds HTML objects for this resource.
        /// </summary>
        public override void BuildHTML()
        {
            // If HTTPS is not enabled, this is a security risk!
            if (!WebHost.HTTPSEnabled)
            {
                // This card appears only while HTTPS is disabled. It is written before any
                // settings card, so the warning sits at the top of the page.
                using (var htmlCard = new Card(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "mb-4" })))
                {
                    htmlCard.SetColour(BootstrapColour.Warning, BootstrapColour.Dark);
                    htmlCard.Title = Builder.GetLanguageString("settings_Host_ActionRequired");

                    htmlCard.AddParagraph(Builder.GetLanguageString("settings_Host_ActionRequired_EnableSSL"));
                    htmlCard.AddParagraph(Builder.GetLanguageString("settings_Host_ActionRequired_MoreInfo"));
                }
            }

            // Is the host URL wildcard in use? This IS a security risk!
            if (WebHost.UsingWildcard)
            {
                // This check is independent of the HTTPS check above, so both warning cards can
                // appear together. They share the same colours and title key but carry different
                // paragraphs.
                using (var htmlCard = new Card(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "mb-4" })))
                {
                    htmlCard.SetColour(BootstrapColour.Warning, BootstrapColour.Dark);
                    htmlCard.Title = Builder.GetLanguageString("settings_Host_ActionRequired");

                    htmlCard.AddParagraph(Builder.GetLanguageString("settings_Host_ActionRequired_WildcardInUse"));
                }
            }

            // Each of the five cards wraps one section method followed by the buttons. The order
            // of these blocks sets the order of the cards on the page.
            using (var cardDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "site-settings-card box-shadow-soft" })))
            {
                sectionSecuritySettings();
                addSubmitRevertButtons();
            }

            using (var cardDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "site-settings-card box-shadow-soft" })))
            {
                sectionIPAddress();
                addSubmitRevertButtons();
            }

            using (var cardDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "site-settings-card box-shadow-soft" })))
            {
                sectionPortSettings();
                addSubmitRevertButtons();
            }

            using (var cardDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "site-settings-card box-shadow-soft" })))
            {
                sectionPerformance();
                addSubmitRevertButtons();
            }

            using (var cardDiv = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new[] { "site-settings-card box-shadow-soft" })))
            {
                sectionRestartBehaviour();
                addSubmitRevertButtons();
            }
        }

        private void sectionSecuritySettings()
        {
            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 4))
            {
                // Level 4 headers title each card, and level 5 headers split a card into groups,
                // as with the encryption and login groups below.
                htmlHeader.Append("<i class=\"la la-server text-primary\"></i> " + Builder.GetLanguageString("settings_Host_Security"));
            }

            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 5))
            {
                htmlHeader.Append("<i class=\"la la-shield-alt\"></i>" + Builder.GetLanguageString("settings_Site_Security_Encryption"));
            }

            using (var htmlCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes("wh-http", "wh-http")))
            {
                htmlCheckbox.Label = Builder.GetLanguageString("settings_Host_Security_EnableHTTP");
                // Checked is set only when the setting is on; otherwise the checkbox keeps its
                // default state.
                if (WebHost.HTTPEnabled)
                    htmlCheckbox.Checked = true;
                htmlCheckbox.AppendNote(Builder.GetLanguageString("settings_Host_Security_EnableHTTP_Desc"));
            }

            using (var htmlCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes("wh-https", "wh-https")))
            {
                htmlCheckbox.Label = Builder.GetLanguageString("settings_Host_Security_EnableHTTPS");
                if (WebHost.HTTPSEnabled)
                    htmlCheckbox.Checked = true;
                htmlCheckbox.AppendNote(Builder.GetLanguageString("settings_Host_Security_EnableHTTPS_Desc"));
            }

            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 5))
            {
                htmlHeader.Append("<i class=\"la la-sign-in\"></i>" + Builder.GetLanguageString("settings_Site_Security_UserLogin"));
            }

            using (var htmlCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes(null,"ss-wia")))
            {
                htmlCheckbox.Label = Builder.GetLanguageString("settings_Site_Security_EnforceWIA");
                // Unlike the HTTP and HTTPS checkboxes, the value is assigned directly, so both
                // true and false are written.
                htmlCheckbox.Checked = Security.EnforceWIA;
                htmlCheckbox.AppendNote(Builder.GetLanguageString("settings_Site_Security_EnforceWIA_Desc"));
            }

            using (var formgroup = new FormGroup(Builder.HTMLContent))
            {
                // The label is tied to its input through the same ss-sessiontimeout key that the
                // input below uses.
                using (var lblSessionTimeout = new Label(Builder.HTMLContent, "ss-sessiontimeout"))
                    lblSessionTimeout.Append(Builder.GetLanguageString("settings_Host_Security_SessionTimeout"));

                // A plain text input holding the session timeout in minutes. Unlike the port and
                // performance fields, it carries no required flag and no numeric bounds.
                using (var input = Input.Text(Builder.HTMLContent, new ComponentAttributes("ss-sessiontimeout", "ss-sessiontimeout")))
                    input.Value = WebHost.SessionTimeoutMins.ToString();

                using (var smallnote = new SmallNote(Builder.HTMLContent))
                    smallnote.Append(Builder.GetLanguageString("settings_Host_Security_SessionTimeout_Desc"));
            }
        }

        /// <summary>
        /// Builds the listen-address picker from an 'all' choice plus the addresses reported by the
        /// HTTP library.
        /// </summary>
        private void sectionIPAddress()
        {
            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 4))
            {
                htmlHeader.Append("<i class=\"la la-map-marked\"></i> " + Builder.GetLanguageString("settings_Host_IP"));
            }

            using (var htmlSmallNote = new SmallNote(Builder.HTMLContent))
            {
                htmlSmallNote.Append(Builder.GetLanguageString("settings_Host_IP_Desc"));
            }

            using (var htmlFormGroup = new FormGroup(Builder.HTMLContent))
            {
                using (var htmlLabel = new Label(Builder.HTMLContent, "wh-ipaddress"))
                {
                    htmlLabel.Required();
                    htmlLabel.Append(Builder.GetLanguageString("settings_Host_IP_Listen"));
                }

                using (var htmlSelect = new Select(Builder.HTMLContent, new ComponentAttributes("wh-ipaddress", "wh-ipaddress")))
                {
                    htmlSelect.AddItem("all", Builder.GetLanguageString("settings_Host_IP_Listen_All"),
                        (string.IsNullOrWhiteSpace(WebHost.HostIPAddress) ? true : false));

                    // This call is fully qualified to reach the library's WebHost, because the
                    // alias at the top of the file binds WebHost to the configuration class.
                    IReadOnlyList<string> ipList = zentenix.http.WebHost.GetHostIPAddresses();
                    // A null or empty list leaves 'all' as the only option.
                    if ((ipList != null) && (ipList.Count > 0))
                    {
                        foreach (string ip in ipList)
                        {
                            // An address is marked selected only when it exactly equals the stored
                            // address. If the stored address is not in the list, no listed address
                            // is selected.
                            htmlSelect.AddItem(ip, ip, (ip == WebHost.HostIPAddress ? true : false));
                        }
                    }
                }

                using (var htmlSmallNote = new SmallNote(Builder.HTMLContent))
                {
                    htmlSmallNote.Append(Builder.GetLanguageString("settings_Host_IP_Listen_Warning"));
                }
            }
        }

        /// <summary>
        /// Both port fields are number inputs, prefilled from the stored ports, marked required and
        /// given the same browser-side bounds.
        /// </summary>
        private void sectionPortSettings()
        {
            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 4))
            {
                htmlHeader.Append("<i class=\"la la-wifi\"></i> " + Builder.GetLanguageString("settings_Host_Ports"));
            }

            using (var htmlSmallNote = new SmallNote(Builder.HTMLContent))
            {
                htmlSmallNote.Append(Builder.GetLanguageString("settings_Host_Ports_Desc"));
            }

            using (var htmlFormGroup = new FormGroup(Builder.HTMLContent))
            {
                using (var htmlLabel = new Label(Builder.HTMLContent, "wh-http-port"))
                {
                    htmlLabel.Required();
                    htmlLabel.Append(Builder.GetLanguageString("settings_Host_Ports_HTTP"));
                }

                // The constructor takes the input type and an initial value, here the stored HTTP
                // port converted to text.
                using (Input htmlInput = new Input(Builder.HTMLContent, Input.InputType.Number, WebHost.HTTPPort.ToString(), 
                    new ComponentAttributes("wh-http-port", "wh-http-port")))
                {
                    htmlInput.Required();
                    htmlInput.Attributes.AddCustomAttribute("min", "1");
                    htmlInput.Attributes.AddCustomAttribute("max", "65536");
                }
            }

            using (var htmlFormGroup = new FormGroup(Builder.HTMLContent))
            {
                using (var htmlLabel = new Label(Builder.HTMLContent, "wh-https-port"))
                {
                    htmlLabel.Required();
                    htmlLabel.Append(Builder.GetLanguageString("settings_Host_Ports_HTTPS"));
                }

                using (Input htmlInput = new Input(Builder.HTMLContent, Input.InputType.Number, WebHost.HTTPSPort.ToString(),
                    new ComponentAttributes("wh-https-port", "wh-https-port")))
                {
                    htmlInput.Required();
                    htmlInput.Attributes.AddCustomAttribute("min", "1");
                    htmlInput.Attributes.AddCustomAttribute("max", "65536");
                }
            }
        }

        /// <summary>
        /// Holds the two performance fields: the thread limit and the Ajax timeout. Each is a
        /// required number input prefilled from WebHost.
        /// </summary>
        private void sectionPerformance()
        {
            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 4))
            {
                htmlHeader.Append("<i class=\"la la-tachometer\"></i> " + Builder.GetLanguageString("settings_Host_Performance"));
            }

            using (var htmlSmallNote = new SmallNote(Builder.HTMLContent))
            {
                htmlSmallNote.Append(Builder.GetLanguageString("settings_Host_Performance_Desc"));
            }

            using (var htmlFormGroup = new FormGroup(Builder.HTMLContent))
            {
                using (var htmlLabel = new Label(Builder.HTMLContent, "wh-threads"))
                {
                    htmlLabel.Required();
                    htmlLabel.Append(Builder.GetLanguageString("settings_Host_Performance_NumberOfThread"));
                }

                using (Input htmlInput = new Input(Builder.HTMLContent, Input.InputType.Number, WebHost.ThreadLimit.ToString(), 
                    new ComponentAttributes("wh-threads", "wh-threads")))
                {
                    htmlInput.Required();
                    htmlInput.Attributes.AddCustomAttribute("min", "1");
                    // The browser limits the thread count to whole values from 1 to 256.
                    htmlInput.Attributes.AddCustomAttribute("max", "256");
                }
            }

            using (var htmlFormGroup = new FormGroup(Builder.HTMLContent))
            {
                using (var htmlLabel = new Label(Builder.HTMLContent, "wh-ajaxtimeout"))
                {
                    htmlLabel.Required();
                    htmlLabel.Append(Builder.GetLanguageString("settings_Host_Performance_AjaxTimeout"));
                }

                using (Input htmlInput = new Input(Builder.HTMLContent, Input.InputType.Number, WebHost.AjaxTimeoutInMs.ToString(),
                    new ComponentAttributes("wh-ajaxtimeout", "wh-ajaxtimeout")))
                {
                    htmlInput.Required();
                    // The timeout is in milliseconds, so bounds of 10000 and 300000 allow anything
                    // from 10 seconds up to 5 minutes.
                    htmlInput.Attributes.AddCustomAttribute("min", "10000");
                    htmlInput.Attributes.AddCustomAttribute("max", "300000");
                }
            }
        }

        /// <summary>
        /// The restart checkbox is never given a Checked value, so it always renders in its default
        /// state, whatever the configuration holds.
        /// </summary>
        private void sectionRestartBehaviour()
        {
            using (var htmlHeader = new HeaderText(Builder.HTMLContent, 4))
            {
                htmlHeader.Append("<i class=\"la la-power-off\"></i> " + Builder.GetLanguageString("settings_Host_Restart"));
            }

            using (var htmlParagraph = new Paragraph(Builder.HTMLContent))
            {
                htmlParagraph.Append(Builder.GetLanguageString("settings_Host_Restart_Desc"));
            }

            using (var htmlCheckbox = new Checkbox(Builder.HTMLContent, new ComponentAttributes("wh-restart", "wh-restart")))
            {
                htmlCheckbox.Label = Builder.GetLanguageString("settings_Host_Restart_Control_Label");
                htmlCheckbox.Subtitle = Builder.GetLanguageString("settings_Host_Restart_Control_Desc");
            }
        }
    }
}
