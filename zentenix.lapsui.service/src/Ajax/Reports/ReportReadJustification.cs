/*
 * Report listing justification history actions since a start date, with search, sorting and paging
 * from ReportBase. ProcessPostAuthInputs may change the start date, and AddCustomControls renders
 * a date-time input with a refresh submit button that sends it as startdate. DisplayReport fetches
 * the total count and one page of HLJustificationAction records, prints them in a sortable table
 * and then adds pagination.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using static zentenix.http.Components.Forms.Button;
using static zentenix.http.Components.Forms.Input;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.History.Actions;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.lapsui.service.Ajax.Reports
{
    internal class ReportReadJustification : ReportBase
    {
        public override string UniqueId { get { return "readjustification"; } }

        public override string ReportNameString { get { return "report_ReadJustification_Name"; } }

        public override string ReportDescriptionString { get { return null; } }

        /// <summary>
        /// Set once per object, 30 days before the UTC time the report was created.
        /// </summary>
        private DateTime startDate = DateTime.UtcNow.AddDays(-30);
        
        public ReportReadJustification() : base()

        {
            ShowDomainSelector = false;
            ShowSearch = true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            // When no startdate is given, the 30-day default stays. A value later than now is
            // ignored and leaves the default in place.
            DateTime? startDateP = Builder.RequestData.GetISODateTime("startdate", startDate, true);
            if (startDateP != null && startDateP <= DateTime.UtcNow) { startDate = startDateP.Value; }

        }

        protected override void AddCustomControls(Table controlTable)
        {
            base.AddCustomControls(controlTable);

            using(Row r = controlTable.AddRow())
            {
                // The ID of this label cell is the one the input below names as its label, which
                // ties the two together.
                r.AddCell(Builder.GetLanguageString("label_StartDate") + ": ", new ComponentAttributes("comprep-startdate-title", null, new string[] { "w-0" }));
                using (Cell c = r.InitialiseCell())
                {
                    c.Initialise();
                    using (InputGroup group = new InputGroup(Builder.HTMLContent, null))
                    {                        
                        ComponentAttributes attributes = new ComponentAttributes("comprep-startdate", "startdate");
                        attributes.LabelledBy("comprep-startdate-title");
                        // Minute-precision text in the yyyy-MM-ddTHH:mm layout a datetime-local
                        // input reads, so seconds and fractions are not shown.
                        group.AddInput(startDate.ToString("yyyy-MM-ddTHH:mm"), InputType.DateTimeLocal, attributes);
                        group.AddAppendButton(Builder.GetLanguageString("button_Refresh"), ButtonType.Submit, ButtonStyle.Secondary, LineAwesomeIcon.SyncSolid, false, new ComponentAttributes("comprep-startdate-sub", null, "comprep-submit"));
                    }
                }
            }
        }

        protected override void DisplayReport()
        {            
            // Both queries share startDate and Search. The count is the total across all pages and
            // only feeds DoPagination.
            long count = HLJustificationAction.Count(startDate, Search);
            IReadOnlyList<HLJustificationAction> list = HLJustificationAction.Get(startDate, Search, Start, Limit);

            using(Table table = new Table(Builder.HTMLContent))
            {
                // SortColumn and SortAscending from ReportBase are handed to the table; the Get
                // call here receives no sort values.
                table.Sortable = true;
                table.SortAscending = SortAscending;
                table.SortColumn = SortColumn;
                using (table.AddHeader(null, Builder.GetLanguageString("computerReport_LogTime"), Builder.GetLanguageString("label_Username"), Builder.GetLanguageString("label_Hostname"), Builder.GetLanguageString("historyLog_Action_Justification")))
                {}

                foreach(HLJustificationAction action in list) 
                {
                    using (Row r = table.AddRow())
                    {
                        r.AddCell(action.EventDate.ToLocalTime().ToFormattedDateTime(true));
                        r.AddCell(action.Username?.HTMLEncode());
                        // The hostname sits in a span whose title shows the container. Null values
                        // become empty strings, and both are HTML-encoded before they are joined
                        // into markup.
                        r.AddCell("<span title=\"" + (action.Container ?? string.Empty).HTMLEncode() + "\">" + (action.Hostname ?? string.Empty).HTMLEncode() + "</span>");
                        // A null justification leaves the cell value null through the
                        // null-conditional call.
                        r.AddCell(action.Justification?.HTMLEncode());                        
                    }
                }
            }

            DoPagination(count);
        }       
    }
}
