/*
 * Renders the email settings page as a series of cards whose set depends on the currently
 * configured email service. The service selector header and the control buttons are always
 * rendered. A disabled service adds an introduction card describing the two delivery methods. SMTP
 * adds the site URL, server, credentials and sender option cards. A pickup drop folder adds the
 * site URL, folder and sender option cards. Each helper writes into the shared
 * Builder.HTMLContent, so the order of the calls below is the order in which the cards appear.
 */
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.lapsui.configuration;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Email
{
	using Email = zentenix.lapsui.configuration.Email;

	internal partial class SectionEmail
	{
		/// <summary>
		/// Reads Email.Service once per branch, and the three branch conditions compare against
		/// different values, so exactly one service-specific block runs for a given setting.
		/// </summary>
		public override void BuildHTML()
		{
            // Section 1: Select Email Service
            SectionHeader();

            // Section 2: If no email service enabled, show introduction page
            if (Email.Service == Email.EmailServiceType.Disabled)
            {
                // The introduction card uses the same card classes as the settings cards, so it
                // matches their look while holding only explanatory text and no inputs.
                using (Div card = new Div(this.Builder.HTMLContent, new ComponentAttributes(classList: new string[] { "site-settings-card box-shadow-soft" })))
                {
                    using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 4))
                    {
                        // Heading text is concatenated with raw icon markup, so the language
                        // string is placed into the HTML as-is.
                        header.Append("<i class=\"la la-info\"></i> " + this.Builder.GetLanguageString("label_Introduction"));
                    }

                    using (Paragraph paragraph = new Paragraph(this.Builder.HTMLContent))
                    {
                        // The trailing space keeps the description text from running into the
                        // inline help link that follows it.
                        paragraph.Append(this.Builder.GetLanguageString("settings_Email_Desc_1") + " ");
                        // Places an inline help link, pointing at the "authorisation" topic,
                        // inside the paragraph between two pieces of description text.
                        using (HelpTopicIcon help = new HelpTopicIcon(this.Builder.HTMLContent, "authorisation", this.Builder.GetLanguageString("settings_Email_Desc_2"), LineAwesomeIcon.List))
                        {
                            help.Text = this.Builder.GetLanguageString("settings_Email_Desc_2");
                        }
                        paragraph.Append(this.Builder.GetLanguageString("settings_Email_Desc_3") + " ");
                        using (HelpTopicIcon help = new HelpTopicIcon(this.Builder.HTMLContent, "notifications", this.Builder.GetLanguageString("settings_Email_Desc_4"), LineAwesomeIcon.List))
                        {
                            help.Text = this.Builder.GetLanguageString("settings_Email_Desc_4");
                        }
                        paragraph.Append(this.Builder.GetLanguageString("settings_Email_Desc_5"));
                    }
                    using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 5))
                    {
                        header.Append("<i class=\"la la-server\"></i> " + this.Builder.GetLanguageString("label_SMTP"));
                    }
                    using (Paragraph paragraph = new Paragraph(this.Builder.HTMLContent))
                    {
                        paragraph.Append(this.Builder.GetLanguageString("settings_Email_SMTP_Desc"));
                    }
                    // Shows a warning alert between the SMTP description and the pickup folder
                    // description.
                    using (Alert alert = new Alert(this.Builder.HTMLContent))
                    {
                        alert.BackgroundColour = BootstrapColour.Secondary;
                        alert.ForegroundColour = BootstrapColour.Warning;
                        alert.Append(this.Builder.GetLanguageString("settings_Email_Warning"));
                    }
                    using (HeaderText header = new HeaderText(this.Builder.HTMLContent, 5))
                    {
                        header.Append("<i class=\"la la-folder\"></i> " + this.Builder.GetLanguageString("label_PickupDropFolder"));
                    }
                    using (Paragraph paragraph = new Paragraph(this.Builder.HTMLContent))
                    {
                        paragraph.Append(this.Builder.GetLanguageString("settings_Email_Pickup_Desc"));
                    }
                };
            }

            // SMTP needs server and credential cards, which the pickup branch below leaves out.
            if (Email.Service == Email.EmailServiceType.SMTP)
            {
                SectionSiteURL();
                SectionSMTPServer();
                SectionSMTPCredentials();
                SectionOptions();
            }

            // The pickup branch shares the site URL and sender option cards with SMTP but replaces
            // the server and credentials cards with a single folder input.
            if (Email.Service == Email.EmailServiceType.PickupDropFolder)
            {
                SectionSiteURL();
                SectionPickupDirectory();
                SectionOptions();
            }


            // Rendered for every service, including Disabled, so the Save button stays reachable
            // after the Disabled radio is chosen.
            SectionControlButtons();
		}
    }
}
