/*
 * Builds the access-request email. It names its HTML template file, keeps the number of pending
 * requests and an optional link, and in DoSubstitutions fills the template's placeholders with
 * localized strings from the chosen language. The localized title replaces the English default
 * subject and also fills {TITLE}, so the subject is only final after substitution has run.
 */
using System;
using System.Text;

namespace zentenix.lapsui.service.Email
{
    internal class AuthRequest : EmailTemplate
    {
        protected override string TemplateFilename
        {
            get
            {
                return @"email/overlaps_app_access_request_l.html";
            }
        }

        private string _subject = "OVERLAPS Authorisation Request";
        protected override string Subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = value;
            }
        }

        public int RequestCount { get; set; }
        public string URL { get; set; }

        public AuthRequest(int requestCount, string urlLink, system.Localization.Language language) : 
            base(language)
        {
            // A count of zero or less is rejected and reported as an ArgumentNullException that
            // names requestCount.
            if (requestCount <= 0) { throw new ArgumentNullException("requestCount"); }
            RequestCount = requestCount;
            URL = urlLink;

            // A blank or whitespace link is stored as null, which makes the email show plain text
            // instead of an anchor.
            if (string.IsNullOrWhiteSpace(URL)) { URL = null; }
        }

        protected override void DoSubstitutions()
        {
            // The base substitutions run first, so the replacements below apply to the template as
            // the base left it.
            base.DoSubstitutions();

            Subject = CurrentLanguage.GetString("email_access_request_title");
            Template = Template.Replace("{TITLE}", Subject);
            Template = Template.Replace("{INTRO}", CurrentLanguage.GetString("email_access_request_intro"));
            // A trailing space keeps the count from running into the preceding text, for example
            // "... 3".
            Template = Template.Replace("{PRECOUNT}", CurrentLanguage.GetString("email_access_request_pre_count") + " ");
            Template = Template.Replace("{COUNT}", RequestCount.ToString());
            Template = Template.Replace("{POSTCOUNT}", CurrentLanguage.GetString("email_access_request_post_count"));
            Template = Template.Replace("{PRELINK}", CurrentLanguage.GetString("email_access_request_outro_pre_link"));
            string overlapsLink = "OVERLAPS";
            // With a URL U, the anchor uses U as both its target and its text. Without one, the
            // plain word OVERLAPS is shown.
            if (!string.IsNullOrWhiteSpace(URL)) { overlapsLink = string.Format("<a href=\"{0}\">{0}</a>", URL); }
            Template = Template.Replace("{OVERLAPS_LINK}", overlapsLink);
            Template = Template.Replace("{POSTLINK}", CurrentLanguage.GetString("email_access_request_outro_post_link"));
        }
    }
}
