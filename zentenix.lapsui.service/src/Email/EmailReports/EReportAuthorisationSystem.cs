/*
 * Emails a table of authorisation-system events, one row per entry, with log time, user, event
 * type, host and justification. The constructor keeps the caller's list, and the shared
 * report-list template is used. DoSubstitutions fills the localized title, a five-column header,
 * the HTML rows built by ReportList.BuildDataRow, the number of rows in this email and the
 * caller-supplied total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Email.EmailReports
{
    internal class EReportAuthorisationSystem : ReportList
    {
        /// <summary>
        /// One table row. Its fields fill the columns in the order DateTime, Username, EventType,
        /// Hostname, Justification, which matches the header order.
        /// </summary>
        public class ReportEntry
        {
            public DateTime DateTime { get; set; }
            public string Username { get; set; }
            public string EventType { get; set; }
            public string Hostname { get; set; }
            public string Justification { get; set; }
        }

        private List<ReportEntry> _entries;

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

        public EReportAuthorisationSystem(List<ReportEntry> reportEntries, long totalCount, system.Localization.Language language):
            base(totalCount, language)
        {
            // A null list and an empty list are both rejected with ArgumentNullException, so every
            // report has at least one row.
            if (reportEntries == null || reportEntries.Count == 0) { throw new ArgumentNullException("reportEntries"); }
            _entries = reportEntries;
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();

            Template = Template.Replace(PLACEHOLDER_TITLE, CurrentLanguage.GetString("report_ReadAuthorisationRequests_Name"));

            string reportHeader = BuildHeader(CurrentLanguage.GetString("computerReport_LogTime"),
                CurrentLanguage.GetString("label_Username"),
                CurrentLanguage.GetString("computerReport_EventType"),
                CurrentLanguage.GetString("label_Hostname"),
                CurrentLanguage.GetString("historyLog_Action_Justification"));

            Template = Template.Replace(PLACEHOLDER_HEADER, reportHeader);

            StringBuilder sb = new StringBuilder();
            foreach (ReportEntry entry in _entries)
            {
                // The time is formatted through ConfigHelpers.ToFormattedDateTime with its flag
                // set to true. BuildDataRow HTML-encodes every cell.
                string dataRow = BuildDataRow(
                    ConfigHelpers.ToFormattedDateTime(entry.DateTime, true),
                    entry.Username,
                    entry.EventType,
                    entry.Hostname,
                    entry.Justification);

                sb.Append(dataRow);
            }

            Template = Template.Replace(PLACEHOLDER_LIST, sb.ToString());
            // COUNT is the number of rows sent and TOTAL is the caller's figure. For example, 50
            // entries out of 200 matches shows 50 and 200.
            Template = Template.Replace(PLACEHOLDER_COUNT, _entries.Count.ToString());
            Template = Template.Replace(PLACEHOLDER_TOTAL, TotalCount.ToString());
        }
    }
}
