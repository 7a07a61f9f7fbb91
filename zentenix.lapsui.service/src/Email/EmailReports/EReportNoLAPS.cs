/*
 * Emails a one-column report, titled with the localized report_ComputerWithNoLAPS_Name string,
 * that lists distinguished names given as plain strings. The constructor keeps the list, and
 * DoSubstitutions fills the shared list template's title, header, one HTML row per name, the
 * number of rows sent and the caller's total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Email.EmailReports
{
    internal class EReportNoLAPS : ReportList
    {
        /// <summary>
        /// Each string is one distinguished name and becomes a single-cell row.
        /// </summary>
        private List<string> _entries;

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

        public EReportNoLAPS(List<string> reportEntries, long totalCount, system.Localization.Language language) :
            base(totalCount, language)
        {
            // A null list and an empty list are both rejected with ArgumentNullException.
            if (reportEntries == null || reportEntries.Count == 0) { throw new ArgumentNullException("reportEntries"); }
            _entries = reportEntries;
        }

        protected override void DoSubstitutions()
        {
            base.DoSubstitutions();

            Template = Template.Replace(PLACEHOLDER_TITLE, CurrentLanguage.GetString("report_ComputerWithNoLAPS_Name"));

            string reportHeader = BuildHeader(CurrentLanguage.GetString("computerReport_DistinguishedName"));

            Template = Template.Replace(PLACEHOLDER_HEADER, reportHeader);

            StringBuilder sb = new StringBuilder();
            foreach (string entry in _entries)
            {
                string dataRow = BuildDataRow(entry);

                sb.Append(dataRow);
            }

            Template = Template.Replace(PLACEHOLDER_LIST, sb.ToString());
            // For example, 10 names sent out of 40 found gives COUNT 10 and TOTAL 40.
            Template = Template.Replace(PLACEHOLDER_COUNT, _entries.Count.ToString());
            Template = Template.Replace(PLACEHOLDER_TOTAL, TotalCount.ToString());
        }
    }
}
