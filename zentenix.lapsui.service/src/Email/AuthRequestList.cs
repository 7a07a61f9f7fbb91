using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using zentenix.resourcemanager;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Email
{
    /// <summary>
    /// This email template provided with each group of ComputerInformation items to link to in the mail.  
    /// It will provide a table in the email body for each ComputerInformation group with the requestor's name and justification.
    /// </summary>
    class AuthRequestList : EmailTemplate
    {
        /// <summary>
        /// Path of the HTML template loaded by EmailTemplate.LoadTemplate.
        /// </summary>
        protected override string TemplateFilename
        {
            get { return "email/overlaps_app_access_request_list.html"; }
        }

        /// <summary>
        /// Used only when DoSubstitutions does not run; it replaces this with the localised title.
        /// </summary>
        private string _subject = "OVERLAPS Authorisation Request";
        protected override string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Each constant is a fragment of the e-mail layout; the tokens in braces are replaced in
        /// DoSubstitutions.
        /// </summary>
        const string SECTION_USERNAME = "<tr><td align=\"left\" style=\"font-size:0px;padding:10px 25px;padding-top:0;padding-bottom:0;word-break:break-word;\"><div style=\"font-family:Ubuntu, Helvetica, Arial, sans-serif;font-size:18px;line-height:18px;text-align:left;color:#1c1f20;\">{USERNAME}</div></td></tr>";
        const string TABLE_LIST_START = "<tr><td align=\"left\" style=\"font-size:0px;padding:10px 25px;word-break:break-word;\">";
        const string LIST_TABLE_START = "<table cellpadding=\"0\" cellspacing=\"0\" width=\"100%\" border=\"0\" style=\"color:#000000;font-family:Ubuntu, Helvetica, Arial, sans-serif;font-size:13px;line-height:22px;table-layout:auto;width:100%;border:none;\"><tr style=\"border-bottom:1px solid #ecedee;text-align:left;padding:15px 0;\"><th style=\"padding: 0 15px 0 0;\">{HOSTNAME_HEADER}</th><th style=\"padding: 0 15px;\">{JUSTIFICATION_HEADER}</th><th style=\"padding: 0 0 0 15px;\">{TIME_HEADER}</th></tr>";
        const string LIST_TABLE_ROW = "<tr><td style=\"padding: 0 15px 0 0; white-space: nowrap;\">{HOSTNAME}</td><td style=\"padding: 0 15px; font-size: 12px;\">{JUSTIFICATION}</td><td style=\"padding: 0 0 0 15px; white-space: nowrap;\">{TIME}</td></tr>";
        const string LIST_TABLE_END = "</table>";
        const string TABLE_LIST_END = "</td></tr>";
        /// <summary>
        /// Enables the user to provide static text like "OVERLAPS" for the token in the template
        /// which will be swapped out with a link.
        /// </summary>
        public string URL { get; set; } = null;

        /// <summary>
        /// For each computer in the requests, provide their information as a list.
        /// For each group of computers by username, list them together.
        /// </summary>
        public System.Collections.Generic.List<AuthorisationRequest> AuthorisationRequests;

        /// <summary>
        /// Base it off ComputerInformation List and create an email template with substitutability.
        /// </summary>
        /// <param name="authorisationRequests">
        /// List of the authorisation requests that generated the email.
        /// </param>
        /// <param name="urlLink">
        /// The URL or tect to hyperlink about.
        /// </param>
        /// <param name="language">
        /// Language to present in the email.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Thrown if the request list is null or has no items.
        /// </exception>
        public AuthRequestList(List<AuthorisationRequest> authorisationRequests, 
            string urlLink, Language language) : base(language)
        {
            // An empty list would render an e-mail with no request rows, so it is refused here.
            if (authorisationRequests == null || authorisationRequests.Count == 0)
            {
                throw new ArgumentNullException("requestCount");
            }
            AuthorisationRequests = authorisationRequests;
            URL = urlLink;
            // A blank URL becomes null so the link falls back to the plain text OVERLAPS.
            if (string.IsNullOrWhiteSpace(URL))
            {
                URL = null;
            }
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();
            // Must be set before {TITLE} is replaced so the subject and heading match.
            Subject = CurrentLanguage.GetString("email_access_request_title");
            Template = Template.Replace("{TITLE}", Subject);
            Template = Template.Replace("{INTRO}", CurrentLanguage.GetString("email_access_request_intro"));
            Template = Template.Replace("{PRELINK}", CurrentLanguage.GetString("email_access_request_outro_pre_link"));
            string templink = "OVERLAPS";
            if (!string.IsNullOrWhiteSpace(URL))
            {
                templink = $"<a href=\"{URL}\">{URL}</a>";
            }
            Template = Template.Replace("{OVERLAPS_LINK}", templink);
            Template = Template.Replace("{POSTLINK}", CurrentLanguage.GetString("email_access_request_outro_post_link"));

            var LIST_TABLE_START2 = LIST_TABLE_START.Replace("{HOSTNAME_HEADER}", CurrentLanguage.GetString("email_access_request_header_hostname"));
            LIST_TABLE_START2 = LIST_TABLE_START2.Replace("{JUSTIFICATION_HEADER}", CurrentLanguage.GetString("email_access_request_header_justification"));
            LIST_TABLE_START2 = LIST_TABLE_START2.Replace("{TIME_HEADER}", CurrentLanguage.GetString("email_access_request_header_time"));
            StringBuilder sb = new StringBuilder();
            string UserName = "";
            // Sorting by requestor keeps each user's requests together, so each user gets one
            // heading and one table.
            foreach (var r in AuthorisationRequests.OrderBy(o => o.RequestorUsername))
            {
                // Per request, we wish to add a new line
                if (string.IsNullOrWhiteSpace(UserName) ||
                    string.Compare(UserName, r.RequestorUsername, true) != 0)
                {
                    // Need new table and formatting.
                    if (sb.Length> 0)
                    {
                        sb.Append(LIST_TABLE_END);
                        sb.Append(TABLE_LIST_END);
                    }
                    // The requestor name is encoded before it goes into the HTML.
                    sb.Append(SECTION_USERNAME.Replace("{USERNAME}", r.RequestorUsername.HTMLEncode()));
                    sb.Append(TABLE_LIST_START);
                    sb.Append(LIST_TABLE_START2);
                    UserName = r.RequestorUsername;
                }
                string replacement = LIST_TABLE_ROW.Replace("{HOSTNAME}", r.Hostname);
                // The justification is user text, so markup is filtered before it goes into the
                // HTML body.
                replacement = replacement.Replace("{JUSTIFICATION}", r.Justification.SanitizeString(FilterFlags.Markup));
                replacement = replacement.Replace("{TIME}", ConfigHelpers.ToFormattedDateTime(r.RequestTime, true));
                sb.Append(replacement);
            }
            // Closes the last open table; the constructor guarantees at least one request, so one
            // is always open.
            if (sb.Length > 0)
            {
                sb.Append(LIST_TABLE_END);
                sb.Append(TABLE_LIST_END);
            }
            Template = Template.Replace("{REQUEST_LIST}", sb.ToString());
        }
    }

    /// <summary>
    /// Email template for a single entry cache request, which an authoriser is prompted to authorise.
    /// </summary>
    class AuthRequestResponse : EmailTemplate
    {
        protected override string TemplateFilename
        {
            get { return "email/overlaps_app_access_response_l.html"; }
        }

        private string _subject = "OVERLAPS Authorisation Request Update";
        protected override string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Enables the user to provide static text like "OVERLAPS" for the token in the template
        /// which will be swapped out with a link.
        /// </summary>
        public string URL { get; set; } = null;

        /// <summary>
        /// The most basic version of the email.
        /// </summary>
        /// <param name="urlLink">
        /// The URL or tect to hyperlink about.
        /// </param>
        public AuthRequestResponse(string urlLink, Language language) : base(language)
        {
            // A blank URL becomes null so the link falls back to the plain text OVERLAPS.
            URL = urlLink;
            if (string.IsNullOrWhiteSpace(URL))
            {
                URL = null;
            }
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();
            Subject = CurrentLanguage.GetString("email_access_request_title");
            Template = Template.Replace("{TITLE}", Subject);
            Template = Template.Replace("{CONTENT}", CurrentLanguage.GetString("email_access_response_content"));
            Template = Template.Replace("{PRELINK}", CurrentLanguage.GetString("email_access_response_outro_pre_link"));
            string templink = "OVERLAPS";
            if (!string.IsNullOrWhiteSpace(URL))
            {
                templink = $"<a href=\"{URL}\">{URL}</a>";
            }
            Template = Template.Replace("{OVERLAPS_LINK}", templink);
            Template = Template.Replace("{POSTLINK}", CurrentLanguage.GetString("email_access_response_outro_post_link"));
        }
    }

    /// <summary>
    /// Email template for a single entry cache request with Password Reset, which an authoriser is prompted to authorise.
    /// </summary>
    [Obsolete("Combined into generic AuthRequestResponse rather than separate read/reset emails")]
    class AuthResetResponse : EmailTemplate
    {
        protected override string TemplateFilename
        {
            get { return "email/overlaps_app_reset_response_l.html"; }
        }

        private string _subject = "OVERLAPS Authorisation Request Update";
        protected override string Subject
        {
            get { return _subject; }
            set { _subject = value; }
        }

        /// <summary>
        /// Enables the user to provide static text like "OVERLAPS" for the token in the template
        /// which will be swapped out with a link.
        /// </summary>
        public string URL { get; set; } = null;

        /// <summary>
        /// The most basic version of the email.
        /// </summary>
        /// <param name="urlLink">
        /// The URL or tect to hyperlink about.
        /// </param>
        public AuthResetResponse(string urlLink, Language language) : base(language)
        {
            // A blank URL becomes null so the link falls back to the plain text OVERLAPS.
            URL = urlLink;
            if (string.IsNullOrWhiteSpace(URL))
            {
                URL = null;
            }
        }

        /// <summary>
        /// Only the link token is replaced; this template's other text comes straight from the
        /// file.
        /// </summary>
        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();
            string templink = "OVERLAPS";
            if (!string.IsNullOrWhiteSpace(URL))
            {
                templink = $"<a href=\"{URL}\">{URL}</a>";
            }
            Template = Template.Replace("{OVERLAPS_LINK}", templink);
        }
    }
}
