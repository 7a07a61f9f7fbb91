/*
 * Lists computers under the selected container whose LAPS password expired before a chosen time,
 * and adds a date-time picker row to the report menu. ProcessPostAuthInputs turns the posted date
 * into a count of minutes before now. AddCustomControls turns that count back into a date for the
 * picker. DisplayReport passes it as a TimeSpan to the directory query along with the base paging
 * values, then sorts the returned page and adds pagination.
 */
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using System;
using System.Linq;

namespace zentenix.lapsui.service.Ajax.Reports
{
    internal class ReportComputersWithExpiredPassword: ReportBase
    {
        /// <summary>
        /// Values match the header columns: 0 sorts by distinguished name, and any other value
        /// sorts by expiry date.
        /// </summary>
        private enum SortColumnValue
        {
            DistinguishedName,
            PasswordExpiry
        }

        public ReportComputersWithExpiredPassword() : base()
        {
        }

        public override string UniqueId => "expiredlaps";

        public override string ReportNameString => "report_ComputerWithExpiredLAPS_Name";

        /// <summary>
        /// No description key is given. GetAllReports still lists the report, because only the id
        /// and name are required.
        /// </summary>
        public override string ReportDescriptionString => null;

        /// <summary>
        /// Cut-off age in minutes, 1440 (one day) until the request is read. It is kept in minutes
        /// so it can be rebuilt as a date for the picker.
        /// </summary>
        private int ExpiryCutoffMins = 1440;

        /// <summary>
        /// Converts the posted expirylimit date into whole minutes before now, dropping the
        /// fraction: a time 2 hours 30.5 minutes ago gives 150. A missing result sets 0, and a
        /// future date gives a negative count that is clamped to 0.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            var cutOff = Builder.RequestData.GetDateTime("expirylimit", DateTime.Now, "yyyy-MM-ddTHH:mm");

            if (cutOff.HasValue)
            {
                ExpiryCutoffMins = (int)DateTime.Now.Subtract(cutOff.Value).TotalMinutes;
            }
            else
            {
                ExpiryCutoffMins = 0;
            }

            if (ExpiryCutoffMins < 0)
            {
                ExpiryCutoffMins = 0;
            }
        }

        protected override void AddCustomControls(Table controlTable)
        {
            base.AddCustomControls(controlTable);

            using (var r = controlTable.AddRow())
            {
                r.AddCell(Builder.GetLanguageString("label_MoreThanXMins") + ": ", new ComponentAttributes("comprep-expiry-title", null, "w-0"));
                using (var c = r.InitialiseCell())
                {
                    c.Initialise();
                    using (var ig = new InputGroup(Builder.HTMLContent))
                    {
                        var comprepAttr = new ComponentAttributes("comprep-expiry", "expirylimit");
                        comprepAttr.LabelledBy("comprep-expiry-title");

                        // format date for current offset date
                        var when = DateTime.Now.Subtract(new TimeSpan(0, ExpiryCutoffMins, 0));

                        // Uses the same yyyy-MM-ddTHH:mm format that ProcessPostAuthInputs parses,
                        // so resubmitting keeps the cut-off. For example, 1440 minutes shows now
                        // minus one day.
                        ig.AddInput(when.ToString("yyyy-MM-ddTHH:mm"), Input.InputType.DateTimeLocalInput, comprepAttr);
                        ig.AddAppendButton(Builder.GetLanguageString("button_Refresh"),
                                           Button.ButtonType.Button, Button.ButtonStyle.Primary,
                                           LineAwesomeIcon.SearchSolid, false,
                                           new ComponentAttributes("comprep-expiry-sub", null, "comprep-submit"));
                    }

                    using (var note = new SmallNote(Builder.HTMLContent))
                    {
                        note.Append(Builder.GetLanguageString("label_MoreThanXMins_Desc"));
                    }
                }
            }
        }

        /// <summary>
        /// The query already applies Start and Limit, so the sort below reorders only the records
        /// on the current page, not the whole result set.
        /// </summary>
        protected override void DisplayReport()
        {
            var timeSpan = new TimeSpan(0, ExpiryCutoffMins, 0);
            var computers = DomainComputer.GetComputersWithExpiredLAPSPassword(ReportEntryPointDN,
                                                                               ActiveDirectory.ExcludeNonWindowsDevicesFromReports,
                                                                               timeSpan,
                                                                               ActiveDirectory.DomainComputerQueryConfig(),
                                                                               Start, Limit);

            // A null result, a null list and an empty list all show the same no-results card, and
            // no pagination is drawn.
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
                    tbl.SortColumn = SortColumn;
                    using (tbl.AddHeader(null,
                        Builder.GetLanguageString("computerReport_DistinguishedName"),
                        Builder.GetLanguageString("computerReport_ExpiryTime")))
                        { }
                    
                    if (SortColumn == (int)SortColumnValue.DistinguishedName)
                    {
                        if (SortAscending)
                        {
                            computers.Records = computers.Records.OrderBy(a => a.DistinguishedName).ToList();
                        }
                        else
                        {
                            computers.Records = computers.Records.OrderByDescending(a => a.DistinguishedName).ToList();
                        }
                    }
                    else
                    {
                        if (SortAscending)
                        {
                            computers.Records = computers.Records.OrderBy(a => a.ExpiryDate).ToList();
                        }
                        else
                        {
                            computers.Records = computers.Records.OrderByDescending(a => a.ExpiryDate).ToList();
                        }
                    }

                    foreach (var c in computers.Records)
                    {
using (var r = tbl.AddRow())
                        {
                            r.AddCell(c.DistinguishedName);
                            // Computers with no expiry date show the not-set label. In the
                            // ascending expiry sort, LINQ places these null dates before every
                            // real date.
                            r.AddCell(c.ExpiryDate == null ? Builder.GetLanguageString("label_NotSet") : c.ExpiryDate.Value.ToFormattedDateTime(true));
                        }
                    }
                }
                // Passes the total across all pages, not this page's count, so links appear
                // whenever more than Limit computers match.
                DoPagination(computers.TotalRecordCount);
            }
        }
    }
}
