/*
 * Builds the subject and HTML body of a report email that lists computers by distinguished name,
 * with an extra time column for one report type. The constructor stores the entries, a
 * caller-supplied total and the report type. DoSubstitutions then runs the base substitutions and
 * picks a localized subject from the type. It also fills a header and a per-row layout from the
 * constant fragments, appends one row per entry, and replaces the title, header, list, count and
 * total placeholders in Template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Email
{
    internal class ReportList : EmailTemplate
    {
        /// <summary>
        /// One report row; a null DateTime is shown as the localized unknown label, but only the
        /// ComputersWithExpiredLAPS layout has a time column to show it in.
        /// </summary>
        public class ReportEntry
        {
            public string DistinguishedName { get; set; }
            public DateTime? DateTime { get; set; }

            public ReportEntry()
            {
            }
        }

        /// <summary>
        /// The header fragments carry their own {REPORT_DN}/{REPORT_TIME} tokens, which are
        /// replaced with localized column titles before the fragment goes into {REPORT_HEADER}.
        /// </summary>
        private const string LIST_TABLE_HEADER = "<tr style=\"border-bottom:1px solid #ecedee;text-align:left;padding:15px 0;\">\r\n<th style=\"padding: 0 15px 0 0;\">{REPORT_DN}</th>\r\n</tr>";
        private const string LIST_TABLE_HEADER_WITH_TIME = "<tr style=\"border-bottom:1px solid #ecedee;text-align:left;padding:15px 0;\">\r\n<th style=\"padding: 0 15px 0 0;\">{REPORT_DN}</th>\r\n<th style=\"padding: 0 0 0 15px;\">{REPORT_TIME}</th>\r\n</tr>";
        private const string LIST_TABLE_ROW = "<tr><td style=\"padding: 0 15px 0 0; white-space: nowrap;\">{HOSTNAME}</td></tr>";
        private const string LIST_TABLE_ROW_WITH_TIME = "<tr><td style=\"padding: 0 15px 0 0; white-space: nowrap;\">{HOSTNAME}</td><td style=\"padding: 0 0 0 15px; white-space: nowrap;\">{TIME}</td></tr>";
        private const string PLACEHOLDER_TITLE = "{TITLE}";
        private const string PLACEHOLDER_HEADER = "{REPORT_HEADER}";
        private const string PLACEHOLDER_DN = "{REPORT_DN}";
        private const string PLACEHOLDER_TIME = "{REPORT_TIME}";
        private const string PLACEHOLDER_LIST = "{REPORT_LIST}";
        private const string PLACEHOLDER_LIST_DN = "{HOSTNAME}";
        private const string PLACEHOLDER_LIST_TIME = "{TIME}";
        private const string PLACEHOLDER_COUNT = "{COUNT}";
        private const string PLACEHOLDER_TOTAL = "{TOTAL}";

        public enum ReportType
        {
            ComputersWithExpiredLAPS,
            ComputersWithNoLAPS
        }

        private List<ReportEntry> _entries;
        private long _totalCount;
        private ReportType _type;

        /// <summary>
        /// Default subject; it is kept only if the report type matches neither case in
        /// DoSubstitutions.
        /// </summary>
        private string _subject = "OVERLAPS Report";

        protected override string TemplateFilename => "email/overlaps_app_report_list.html";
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

        public ReportList(List<ReportEntry> reportEntries, long totalCount, ReportType type, zentenix.system.Localization.Language language) 
            : base(language)
        {
            // Null and empty lists both raise ArgumentNullException, so the email always has at
            // least one row.
            if(reportEntries == null || reportEntries.Count == 0)
            {
                throw new ArgumentNullException(nameof(reportEntries));
            }

            _entries = reportEntries;
            _totalCount = totalCount;
            _type = type;
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();

            switch (_type)
            {
                case ReportType.ComputersWithExpiredLAPS:
                    Subject = CurrentLanguage.GetString("report_ComputerWithExpiredLAPS_Name");
                    break;
                case ReportType.ComputersWithNoLAPS:
                    Subject = CurrentLanguage.GetString("report_ComputerWithNoLAPS_Name");
                    break;
            }

            // The title is filled after the subject switch, so the page title and email subject
            // are the same localized string.
            Template = Template.Replace(PLACEHOLDER_TITLE, Subject);

            // The single-column row is the default; only ComputersWithExpiredLAPS switches it to
            // the two-column row, so any other type leaves {REPORT_HEADER} unreplaced.
            string listEntryTemplate = LIST_TABLE_ROW;

            switch (_type)
            {
                case ReportType.ComputersWithExpiredLAPS:
                    string headerWithTime = LIST_TABLE_HEADER_WITH_TIME;
                    listEntryTemplate = LIST_TABLE_ROW_WITH_TIME;

                    headerWithTime = headerWithTime.Replace(PLACEHOLDER_DN, CurrentLanguage.GetString("computerReport_DistinguishedName"));
                    headerWithTime = headerWithTime.Replace(PLACEHOLDER_TIME, CurrentLanguage.GetString("computerReport_ExpiryTime"));

                    Template = Template.Replace(PLACEHOLDER_HEADER, headerWithTime);
                    break;
                case ReportType.ComputersWithNoLAPS:
                    string header = LIST_TABLE_HEADER;
                    header = header.Replace(PLACEHOLDER_DN, CurrentLanguage.GetString("computerReport_DistinguishedName"));
                    Template = Template.Replace(PLACEHOLDER_HEADER, header);
                    break;
            }

            StringBuilder listEntriesBuilder = new StringBuilder();

            foreach (ReportEntry entry in _entries)
            {
                // Names are HTML-encoded before insertion. The {TIME} replacement also runs on the
                // single-column row, where it finds no token and changes nothing.
                string entryString = listEntryTemplate.Replace(PLACEHOLDER_LIST_DN, System.Net.WebUtility.HtmlEncode(entry.DistinguishedName))
                    .Replace(PLACEHOLDER_LIST_TIME, (entry.DateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(entry.DateTime.Value) : CurrentLanguage.GetString("label_Unknown")));

                listEntriesBuilder.Append(entryString);
            }

            Template = Template.Replace(PLACEHOLDER_LIST, listEntriesBuilder.ToString());

            // {COUNT} is the number of rows listed here, while {TOTAL} is the caller's total; for
            // example 50 rows with totalCount 120 yields 50 and 120.
            Template = Template.Replace(PLACEHOLDER_COUNT, _entries.Count.ToString());
            Template = Template.Replace(PLACEHOLDER_TOTAL, _totalCount.ToString());
        }
    }
}
