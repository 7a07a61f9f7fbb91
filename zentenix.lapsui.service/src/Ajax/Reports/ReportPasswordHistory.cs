/*
 * Report listing devices that have password history, one row per device showing its location and
 * number of history entries. Which devices appear depends on the user: with the AuditAdmin flag
 * the admin summary is used, otherwise the summary is limited to the user's own ID. Search, Start
 * and Limit come from ReportBase. An empty result shows a card instead of the table, with no
 * pagination.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using Button = zentenix.http.Components.Forms.Button;
using Input = zentenix.http.Components.Forms.Input;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using System.Collections.Generic;
using System.Linq;
using UserSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Reports
{
    internal class ReportPasswordHistory : ReportBase
    {
        public override string UniqueId { get { return "passwordhistory"; } }

        public override string ReportNameString { get { return "report_PasswordHistory_Name"; } }

        public override string ReportDescriptionString { get { return null; } }

        public ReportPasswordHistory() : base()

        {
            ShowDomainSelector = false;
            ShowSearch = true;
        }

        /// <summary>
        /// Reads no inputs of its own beyond what the base reads.
        /// </summary>
        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();            
        }       

        protected override void DisplayReport()
        {
            // count and summary come from a matching pair of count and get calls, so paging lines
            // up with the rows shown.
            long count = 0;
            IReadOnlyList<DeviceCache.SummaryData> summary;
            // Settings is a bit mask. With the AuditAdmin bit set the admin queries run; otherwise
            // both queries are scoped by UserObject.UserID.
            if ((UserObject.Settings & UserSettings.AuditAdmin) == UserSettings.AuditAdmin)
            {
                count = DeviceCache.CountSummaryForAdmin(Search);                
                summary = DeviceCache.GetSummaryForAdmin(Start, Limit, Search);
            }
            else 
            {
                count = DeviceCache.CountSummaryForUser(UserObject.UserID, Search);                
                summary = DeviceCache.GetSummaryForUser(UserObject.UserID, Start, Limit, Search);
            }

            // The branch tests the total count, not the current page. A count of zero skips both
            // the table and DoPagination.
            if(count == 0)
            {
                using(Card c = new Card(Builder.HTMLContent))
                {
                    c.Title = Builder.GetLanguageString("label_NoResultsFound");
                    c.Append(Builder.GetLanguageString("computerReport_NoPasswordHistoriesFound"));
                }   
            }
            else
            {
                using(Table table = new Table(Builder.HTMLContent))
                {
                    using (table.AddHeader(null, Builder.GetLanguageString("label_Hostname"), Builder.GetLanguageString("computerReport_Location"), Builder.GetLanguageString("computerReport_NumberOfHistoryEntries")))
                    { }
                    foreach (DeviceCache.SummaryData data in summary)
                    {
                        using (Row r = table.AddRow())
                        {
                            using (Cell c = r.InitialiseCell())
                            {
                                c.Initialise();
                                using (Anchor anchor = new Anchor(Builder.HTMLContent))
                                {
                                    // Links to the per-device history page, passing the container
                                    // GUID as c and the device GUID as d, with the hostname as the
                                    // link text.
                                    anchor.HREF = "passwordhistory.html?c=" + data.ContainerGUID + "&d=" + data.DeviceGuid;
                                    anchor.Icon = LineAwesomeIcon.Boxes;
                                    anchor.Text = data.Hostname;
                                }
                             }                            
                            r.AddCell(data.ContainerDistinguishedName?.HTMLEncode());
                            // The entry count is printed with the default number format.
                            r.AddCell(data.DeviceHistoryEntries.ToString());
                        }
                    }
                }
                DoPagination(count);
            }
        }
    }    
}
