/*
 * Report listing authorisation history actions from a start date onward, with search, sorting and
 * paging supplied by ReportBase. ProcessPostAuthInputs may move the start date, and
 * AddCustomControls renders a date-time input and a refresh button for it. DisplayReport counts
 * all matches, fetches the page of HLAuthorisationAction records selected by Start and Limit,
 * prints them as a table and then adds pagination.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using static zentenix.http.Components.Forms.Button;
using static zentenix.http.Components.Forms.Input;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.History.Actions;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.lapsui.service.Ajax.Reports
{
    internal class ReportAuthorisationRequests : ReportBase
    {
        /// <summary>
        /// Used as this report's radio value in the report selector.
        /// </summary>
        public override string UniqueId { get { return "readAuthorisationRequests"; } }

        public override string ReportNameString { get { return "report_ReadAuthorisationRequests_Name"; } }

        public override string ReportDescriptionString { get { return null; } }

        /// <summary>
        /// Defaults to the last 30 days, measured in UTC from the moment the report object is
        /// created.
        /// </summary>
        private DateTime startDate = DateTime.UtcNow.AddDays(-30);

        public ReportAuthorisationRequests() : base()

        {
            ShowDomainSelector = false;
            ShowSearch = true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            DateTime? startDateP = Builder.RequestData.GetISODateTime("startdate", startDate, true);
            // A start date in the future is ignored and the previous value stays. A past date, for
            // example ten days ago, replaces it.
            if (startDateP != null && startDateP <= DateTime.UtcNow) { startDate = startDateP.Value; }

        }

        protected override void AddCustomControls(Table controlTable)
        {
            base.AddCustomControls(controlTable);

            using(Row r = controlTable.AddRow())
            {
                r.AddCell(Builder.GetLanguageString("label_StartDate") + ": ", new ComponentAttributes("comprep-startdate-title", null, new string[] { "w-0" }));
                using (Cell c = r.InitialiseCell())
                {
                    c.Initialise();
                    using (InputGroup group = new InputGroup(Builder.HTMLContent, null))
                    {                        
                        ComponentAttributes attributes = new ComponentAttributes("comprep-startdate", "startdate");
                        attributes.LabelledBy("comprep-startdate-title");
                        // Formatted to the minute in the layout a datetime-local input reads, so
                        // seconds are dropped from the shown value.
                        group.AddInput(startDate.ToString("yyyy-MM-ddTHH:mm"), InputType.DateTimeLocal, attributes);
                        group.AddAppendButton(Builder.GetLanguageString("button_Refresh"), ButtonType.Submit, ButtonStyle.Secondary, LineAwesomeIcon.SyncSolid, false, new ComponentAttributes("comprep-startdate-sub", null, "comprep-submit"));
                    }
                }
            }
        }

        protected override void DisplayReport()
        {
            // The count and the page use the same start date and search text, so the pagination
            // total matches the filtered rows.
            long count = HLAuthorisationAction.Count(startDate, Search);
            IReadOnlyList<HLAuthorisationAction> list = HLAuthorisationAction.Get(startDate, Search, Start, Limit);

            using(Table table = new Table(Builder.HTMLContent))
            {
                table.Sortable = true;
                table.SortAscending = SortAscending;
                table.SortColumn = SortColumn;
                using (table.AddHeader(null, Builder.GetLanguageString("computerReport_LogTime"), Builder.GetLanguageString("label_Username"), Builder.GetLanguageString("computerReport_EventType"), Builder.GetLanguageString("label_Hostname"), Builder.GetLanguageString("historyLog_Action_Justification")))
                {}

                foreach(HLAuthorisationAction action in list) 
                {
                    using (Row r = table.AddRow())
                    {
                        // EventDate is converted to local time before it is formatted for display.
                        r.AddCell(action.EventDate.ToLocalTime().ToFormattedDateTime(true));
                        r.AddCell(action.Username?.HTMLEncode());
                        r.AddCell(HistoryLog.ActionToString(action.Action));
                        // Without a container the hostname is plain text; with one it becomes a
                        // link whose tooltip shows the container. A null hostname prints "None
                        // Specified". Each value is HTML-encoded before it is joined into markup.
                        if (string.IsNullOrWhiteSpace(action.Container)) { r.AddCell((action.Hostname ?? "None Specified").HTMLEncode()); }
                        else { r.AddCell("<a href=\"#\" title=\"" + action.Container.HTMLEncode() + "\">" + (action.Hostname ?? "None Specified").HTMLEncode() + "</a>"); }                        
                        r.AddCell(action.Justification?.HTMLEncode());
                    }
                }
            }

            // Pagination gets the full match count, not the number of rows on this page.
            DoPagination(count);
        }       
    }
}
