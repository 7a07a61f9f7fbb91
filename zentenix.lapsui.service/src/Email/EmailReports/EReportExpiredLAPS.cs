/*
 * Emails a two-column report, titled with the localized report_ComputerWithExpiredLAPS_Name
 * string, that lists distinguished names and expiry times. The constructor keeps the caller's
 * entries. DoSubstitutions fills the shared list template's title, header, one HTML row per entry,
 * the number of rows sent and the caller-supplied total, using the ReportList helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Email.EmailReports
{
    internal class EReportExpiredLAPS : ReportList
    {
        public class ReportEntry
        {
            public string DistinguishedName { get; set; }
            /// <summary>
            /// A null value means the expiry time is not known, and the row then shows the
            /// localized Unknown label.
            /// </summary>
            public DateTime? DateTime { get; set; }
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

        public EReportExpiredLAPS(List<ReportEntry> reportEntries, long totalCount, system.Localization.Language language):
            base(totalCount, language)
        {
            // A null list and an empty list are both rejected with ArgumentNullException, so the
            // report always has rows.
            if (reportEntries == null || reportEntries.Count == 0) { throw new ArgumentNullException("reportEntries"); }
            _entries = reportEntries;
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();

            Template = Template.Replace(PLACEHOLDER_TITLE, CurrentLanguage.GetString("report_ComputerWithExpiredLAPS_Name"));

            string reportHeader = BuildHeader(CurrentLanguage.GetString("computerReport_DistinguishedName"), 
                CurrentLanguage.GetString("computerReport_ExpiryTime"));

            Template = Template.Replace(PLACEHOLDER_HEADER, reportHeader);

            StringBuilder sb = new StringBuilder();
            foreach (ReportEntry entry in _entries)
            {
                string dataRow = BuildDataRow(entry.DistinguishedName, 
                    entry.DateTime.HasValue ? ConfigHelpers.ToFormattedDateTime(entry.DateTime.Value, true): CurrentLanguage.GetString("label_Unknown"));

                sb.Append(dataRow);
            }

            Template = Template.Replace(PLACEHOLDER_LIST, sb.ToString());
            // COUNT is the number of rows in this email and TOTAL is the caller's overall figure,
            // so 25 of 80 shows 25 and 80.
            Template = Template.Replace(PLACEHOLDER_COUNT, _entries.Count.ToString());
            Template = Template.Replace(PLACEHOLDER_TOTAL, TotalCount.ToString());
        }
    }
}
