/*
 * Builds the localised settings test email: Send loads the HTML template, then DoSubstitutions
 * fills the title and two content tokens from the current language.
 */
using System;
using zentenix.resourcemanager;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Email
{
    class EmailSettingsTest : EmailTemplate
    {
        protected override string TemplateFilename
        {
            get { return "email/overlaps_app_email_test_l.html"; }
        }

        /// <summary>
        /// This default subject holds only until DoSubstitutions replaces it with the localised
        /// title.
        /// </summary>
        private string _subject = "OVERLAPS Test Email";
        protected override string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// The most basic version of the email.
        /// </summary>
        public EmailSettingsTest(Language language): base(language)
        {

        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();
            // Setting Subject first makes the {TITLE} token and the sent subject use the same
            // localised text.
            Subject = CurrentLanguage.GetString("email_testemail_title");
            Template = Template.Replace("{TITLE}", Subject);
            Template = Template.Replace("{CONTENT1}", CurrentLanguage.GetString("email_testemail_content_1"));
            Template = Template.Replace("{CONTENT2}", CurrentLanguage.GetString("email_testemail_content_2"));
        }
    }
}
