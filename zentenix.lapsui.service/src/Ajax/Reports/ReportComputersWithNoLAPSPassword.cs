/*
 * Lists computers under the selected container that have no LAPS password, in a single
 * distinguished-name column paged through the base class. The directory query receives the
 * container, the non-Windows exclusion setting and the base Start and Limit. The fetched page is
 * then sorted by name in the requested direction.
 */
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.http.Components;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;
using System.Linq;

namespace zentenix.lapsui.service.Ajax.Reports
{
    internal class ReportComputersWithNoLAPSPassword : ReportBase
    {
        public ReportComputersWithNoLAPSPassword() : base()
        {
        }

        public override string UniqueId => "nolaps";

        public override string ReportNameString => "report_ComputerWithNoLAPS_Name";

        public override string ReportDescriptionString => null;

        /// <summary>
        /// Adds no inputs of its own. The base already reads container, paging, sort and search.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
        }

        protected override void DisplayReport()
        {
            var computers = DomainComputer.GetComputersWithNoLAPSPassword(ReportEntryPointDN, ActiveDirectory.ExcludeNonWindowsDevicesFromReports, ActiveDirectory.DomainComputerQueryConfig(), Start, Limit);

            if (computers == null || computers.Records == null || computers.Records.Count == 0)
            {
                using (var card = new Card(Builder.HTMLContent))
                {
                    card.Title = Builder.GetLanguageString("label_NoResultsFound");
                    card.Append(Builder.GetLanguageString("computerReport_NoComputersFound"));
                }
            }
            else
            {
                using (var tbl = new Table(Builder.HTMLContent))
                {
                    tbl.Sortable = true;
                    tbl.SortAscending = SortAscending;
                    // The table has one column, so the posted sort column is not applied here and
                    // only the direction counts.
                    tbl.SortColumn = 0;

                    using (tbl.AddHeader(null,
                        Builder.GetLanguageString("computerReport_DistinguishedName")))
                    { }

                    // Sorting runs after the paged query, so it reorders only the records on this
                    // page.
                    if (SortAscending)
                    {
                        computers.Records = computers.Records.OrderBy(a => a.DistinguishedName).ToList();
                    }
                    else
                    {
                        computers.Records = computers.Records.OrderByDescending(a => a.DistinguishedName).ToList();
                    }

                    foreach (var c in computers.Records)
                    {
                        tbl.AddRow(c.DistinguishedName);
                    }
                }
                // Pagination uses the total match count, not the number of rows on this page.
                DoPagination(computers.TotalRecordCount);
            }
        }
    }
}
