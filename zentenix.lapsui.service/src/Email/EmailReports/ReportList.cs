/*
 * Abstract base for the emailed report lists. It defines the placeholders the shared HTML list
 * template uses, keeps the caller's overall total, and offers two helpers that turn string arrays
 * into table header and data rows. Subclasses store their own entries, call BuildHeader and
 * BuildDataRow from DoSubstitutions, and replace the placeholders with the results.
 */
using System.Linq;
using System.Net;
using System.Text;

namespace zentenix.lapsui.service.Email.EmailReports
{
    internal abstract class ReportList : EmailTemplate
    {
        protected const string PLACEHOLDER_TITLE = "{TITLE}";
        protected const string PLACEHOLDER_HEADER = "{REPORT_HEADER}";
        protected const string PLACEHOLDER_LIST = "{REPORT_LIST}";
        protected const string PLACEHOLDER_COUNT = "{COUNT}";
        protected const string PLACEHOLDER_TOTAL = "{TOTAL}";

        public enum ReportType
        {
            ComputersWithExpiredLAPS,
            ComputersWithNoLAPS,
            Justification,
            AuthorisationSystem
        }

        /// <summary>
        /// The total supplied by the caller, which may exceed the rows actually listed. Subclasses
        /// write it into {TOTAL}.
        /// </summary>
        protected long TotalCount;

        protected override string TemplateFilename
        {
            get
            {
                return @"email/overlaps_app_report_list.html";
            }
        }

        private string _subject = "OVERLAPS Report";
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

        public ReportList(long totalCount, system.Localization.Language language):
            base(language)
        {
            TotalCount = totalCount;
        }

        protected string BuildHeader(params string[] headerTitles)
        {
            // With no titles, an empty row is returned instead of an error.
            if (headerTitles == null || headerTitles.Length == 0) { return "<tr></tr>"; }

            StringBuilder sb = new StringBuilder();
            sb.Append(
                "<tr style=\"border-bottom:1px solid #ecedee;text-align:left;padding:15px 0;\">\r\n");
            for (int i = 0; i < headerTitles.Length; i++)
            {
                // The first header cell gets 15px of left padding and each later cell gets 15px of
                // right padding. Header titles are inserted as given and are not HTML-encoded.
                if (i == 0)
                {
                    sb.AppendFormat(
                        "<th style=\"padding: 0 0 0 15px;\">{0}</th>\r\n",
                        headerTitles[i]);
                }
                else
                {
                    sb.AppendFormat(
                        "<th style=\"padding: 0 15px 0 0;\">{0}</th>\r\n",
                        headerTitles[i]);
                }
            }
            sb.Append("</tr>");
            return sb.ToString();
        }

        protected string BuildDataRow(params string[] cellValues)
        {
            // With no values, an empty row is returned.
            if (cellValues == null || cellValues.Length == 0) { return "<tr></tr>"; }

            StringBuilder sb = new StringBuilder();
            sb.Append(
                "<tr>\r\n");
            for (int i = 0; i < cellValues.Length; i++)
            {
                // The padding here is the reverse of BuildHeader: the first cell gets right
                // padding and later cells get left padding.
                if (i == 0)
                {
                    // Values are HTML-encoded, so a<b appears as a&lt;b. The nowrap style keeps
                    // each value on one line.
                    sb.AppendFormat(
                        "<td style=\"padding: 0 15px 0 0; white-space: nowrap;\">{0}</td>\r\n",
                        WebUtility.HtmlEncode(cellValues[i]));
                }
                else
                {
                    sb.AppendFormat(
                        "<td style=\"padding: 0 0 0 15px; white-space: nowrap;\">{0}</td>\r\n",
                        WebUtility.HtmlEncode(cellValues[i]));
                }
            }
            sb.Append("</tr>");
            return sb.ToString();
        }
    }
}
