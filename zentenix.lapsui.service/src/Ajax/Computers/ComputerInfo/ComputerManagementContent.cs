/*
 * Builds the computer management page fragment: a header with an auto-refresh button, a paged
 * table of computer management task records, and pagination links. Authorized admits admins and
 * users who are allowed to run computer tasks. ProcessPostAuthInputs then reads and clamps the
 * paging values and reads the user and search filters into fields. BuildHTML uses those fields for
 * counting, fetching, the refresh inputs and the page links. Admins see every user's records,
 * optionally filtered by user, and get an extra user column; other users see only their own
 * records.
 */
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Helpers;
using zentenix.http.DResource;
using zentenix.http.Request;
using zentenix.lapsui.db;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.resourcemanager;
using zentenix.system.ExtensionMethods;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Table = zentenix.http.Components.Table;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerInfo
{
    [DResourceAttr("computers-management.html", 1, 1)]
    internal class ComputerManagementContent : AjaxResource
    {
        /// <summary>
        /// Paging bounds: start defaults to the first record, and the page size defaults to 30 and
        /// is clamped to the range 10 to 100.
        /// </summary>
        private const int PAGINATION_DEFAULT_START = 0;
        private const int PAGINATION_DEFAULT_LIMIT = 30;
        private const int PAGINATION_MIN_LIMIT = 10;
        private const int PAGINATION_MAX_LIMIT = 100;

        private int Start = PAGINATION_DEFAULT_START;
        private int Limit = PAGINATION_DEFAULT_LIMIT;

        /// <summary>
        /// User filter from 'u', passed only to the admin queries; values above 0 are also carried
        /// into the refresh and page links.
        /// </summary>
        private long userId = 0;
        /// <summary>
        /// Search text from 's'; blank input is normalised to null.
        /// </summary>
        private string? search = null;

        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            // Admins pass directly; other users need CanRunComputerTasks, and a refusal is logged
            // at info level with the username.
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.IsAdmin) != LAPSDB.ActiveDirectory.User.UserSetting.IsAdmin && !UserObject.CanRunComputerTasks())
            {
                zentenix.log.Log.Write("Attempt by {0} to access Computer Management page, but user does not have permission to any management tasks.", zentenix.log.LogCat.Info, UserObject.Username);
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            if (Builder.RequestData.ContainsKey("start"))
            {
                // A zero or negative start collapses to 0, the first record; a missing key keeps
                // the default.
                Start = Builder.RequestData.GetInt32("start", 0, PostDataType.Request, false);
                if (Start <= 0)
                {
                    Start = 0; // reset to default
                }
            }

            if (Builder.RequestData.ContainsKey("limit"))
            {
                // A value of 0 or below resets to 30, 5 becomes 10, 500 becomes 100, and values in
                // between stay as given.
                Limit = Builder.RequestData.GetInt32("limit", 30, PostDataType.Request, false);
                if (Limit <= 0)
                {
                    Limit = PAGINATION_DEFAULT_LIMIT; // reset to default
                }
                else if (Limit < PAGINATION_MIN_LIMIT)
                {
                    Limit = PAGINATION_MIN_LIMIT;
                }
                else if (Limit > PAGINATION_MAX_LIMIT)
                {
                    Limit = PAGINATION_MAX_LIMIT;
                }
            }

            userId = Builder.RequestData.GetInt64("u");
            search = Builder.RequestData.GetString("s");
            if (string.IsNullOrWhiteSpace(search))
            {
                search = null;
            }
        }

        public override void BuildHTML()
        {
            using (new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classes: new string[] { "d-flex justify-content-between align-items-center" })))
            {
                using (HeaderText headerText = new(Builder.HTMLContent, 1))
                {
                    headerText.Append("<i class=\"la la-desktop text-primary\"></i> " + Builder.GetLanguageString("pages_Management_Title"));
                }

                // Add auto-refresh button
                using (AutoPageRefreshButton autoRefresh = new(Builder.HTMLContent, Builder.GetLanguageString("button_AutoRefreshPage")))
                {
                    // The refresh reloads this same resource into #comp-man-container every 30
                    // seconds.
                    autoRefresh.AjaxSource = "computers-management.html";
                    autoRefresh.AjaxTarget = "#comp-man-container";
                    autoRefresh.RefreshTimeSecs = 30; // hardcoded to 30 seconds

                    // Add all the query string parameters so they are included in refresh
                    if (Start > 0)
                    {
                        // Only values that differ from their defaults are added as refresh inputs;
                        // together they make a refresh reproduce the current page and filters.
                        autoRefresh.AddInput("start", Start.ToString());
                    }
                    if (Limit != PAGINATION_DEFAULT_LIMIT)
                    {
                        autoRefresh.AddInput("limit", Limit.ToString());
                    }
                    if (userId > 0)
                    {
                        autoRefresh.AddInput("u", userId.ToString());
                    }
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // The search text is HTML-encoded here because it is written into the page
                        // as an input value.
                        autoRefresh.AddInput("s", search.HTMLEncode());
                    }
                }
            }

            bool isAdmin = (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.IsAdmin) == LAPSDB.ActiveDirectory.User.UserSetting.IsAdmin;

            // The count comes first so the page query is skipped when nothing matches. Admins
            // count across all users with the optional user filter; other users count only their
            // own records.
            long numRecords = 0;
            if (isAdmin)
            {
                numRecords = LAPSDB.Management.ComputerManagementData.CountForAdmin(LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.All, search: search, userId: userId);
            }
            else
            {
                numRecords = LAPSDB.Management.ComputerManagementData.CountForUser(UserObject.UserID, LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.All, search: search);
            }

            // Stays null when the count is zero; the rows below are enumerated only in the branch
            // where the count is above zero.
            IReadOnlyList<LAPSDB.Management.ComputerManagementData>? managementData = null;
            if (numRecords > 0)
            {
                if (isAdmin)
                {
                    managementData = LAPSDB.Management.ComputerManagementData.GetForAdmin(LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.All, Start, Limit, search: search, userId: userId);
                }
                else
                {
                    managementData = LAPSDB.Management.ComputerManagementData.GetForUser(UserObject.UserID, LAPSDB.Management.ComputerManagementData.ComputerManagementTaskStatus.All, Start, Limit, search: search);
                }
            }

            using (Table.Table tbl = new(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classes: new[] { "v-center detail-table" })))
            {
                tbl.Responsive = true;
                tbl.IncludeOverlay = true;

                // The header columns must line up with the cells added per row, including the
                // Username column shown only to admins.
                using (Table.Row headerRow = tbl.AddHeader())
                {
                    headerRow.AddCell(Builder.GetLanguageString("label_StartAfter"));
                    headerRow.AddCell(Builder.GetLanguageString("label_LastUpdate"));
                    headerRow.AddCell(Builder.GetLanguageString("label_TaskType"));
                    if (isAdmin)
                    {
                        headerRow.AddCell(Builder.GetLanguageString("label_Username"));
                    }
                    headerRow.AddCell(Builder.GetLanguageString("label_Hostname"));
                    headerRow.AddCell(Builder.GetLanguageString("label_Result"));
                }

                if (numRecords == 0)
                {
                    // With no records, empty placeholder rows are drawn under an overlay holding
                    // the no-records heading and message.
                    tbl.DisplayOverlay = true;
                    tbl.AddEmptyRows(5, 4);

                    using (new Div(tbl.OverlayBuilder, new zentenix.http.Components.ComponentAttributes(classes: new string[] { "text-center text-info" })))
                    {
                        using (HeaderText overlayHeader = new(tbl.OverlayBuilder, 2))
                        {
                            overlayHeader.Append(Builder.GetLanguageString("label_NoRecords"));
                        }
                        using (Paragraph overlayParagraph = new(tbl.OverlayBuilder))
                        {
                            overlayParagraph.Append(Builder.GetLanguageString("pages_Management_NoManagementRecords"));
                        }
                    }
                }
                else
                {
                    foreach (LAPSDB.Management.ComputerManagementData rowData in managementData)
                    {
                        using (Table.Row dataRow = tbl.AddRow())
                        {
                            // Each record's task data is deserialized to build its cells. The task
                            // GUID and the host name both become 's' links to the management page.
                            ComputerManagementTask task = ComputerManagementTask.DeSerialize(rowData.TaskData);
                            dataRow.AddCell(rowData.StartAfter.ToFormattedDateTime(true));
                            dataRow.AddCell(rowData.LastUpdate.ToFormattedDateTime(true));
                            using (Table.Cell taskCell = dataRow.InitialiseCell())
                            {
                                taskCell.Initialise();
                                using (Anchor taskAnchor = new(Builder.HTMLContent, "management.html?s=" + task.GUID))
                                {
                                    taskAnchor.Title = Builder.GetLanguageString(task.DescriptionString);
                                    taskAnchor.Icon = task.Icon;
                                    taskAnchor.Text = Builder.GetLanguageString(task.NameString);
                                }
                            }
                            if (isAdmin)
                            {
                                using (Table.Cell cell = dataRow.InitialiseCell())
                                {
                                    cell.Initialise();
                                    if (!string.IsNullOrWhiteSpace(rowData.UserDomain) && !string.IsNullOrWhiteSpace(rowData.Username))
                                    {
                                        // The user link uses the task's UserID, while its text
                                        // comes from the record: domain/username when both exist,
                                        // username alone otherwise, and the unknown label when
                                        // there is no username.
                                        using (Anchor anchor = new(Builder.HTMLContent, "management.html?u=" + task.UserID.ToString()))
                                        {
                                            anchor.Text = rowData.UserDomain + "/" + rowData.Username;
                                        }
                                    }
                                    else if (!string.IsNullOrWhiteSpace(rowData.Username))
                                    {
                                        using (Anchor anchor = new(Builder.HTMLContent, "management.html?u=" + task.UserID.ToString()))
                                        {
                                            anchor.Text = rowData.Username;
                                        }
                                    }
                                    else
                                    {
                                        cell.Append(Builder.GetLanguageString("label_Unknown"));
                                    }
                                }
                            }
                            using (Table.Cell cell = dataRow.InitialiseCell())
                            {
                                cell.Initialise();
                                using (Anchor computerAnchor = new(Builder.HTMLContent, "management.html?s=" + task.Hostname))
                                {
                                    computerAnchor.Text = task.Hostname;
                                }
                            }
                            // The status text is rendered in the session's language.
                            dataRow.AddCell(task.GetStatus(Builder.Session.Language));
                        }
                    }
                }
            }
            // Pagination appears only when a page was loaded and the total exceeds one page: 75
            // records with a limit of 30 gives page links, 25 records does not.
            if (managementData != null && managementData.Count > 0)
            {
                if (numRecords > Limit)
                {
                    using (Pagination pagination = new(Builder.HTMLContent, Start, Limit, numRecords))
                    {
                        pagination.Align = Alignment.Right;
                        // The links use the '/management.html' page URL and copy the user and
                        // search filters, so moving between pages keeps the filtering.
                        pagination.DefaultStart = 1;
                        pagination.PageURL = "/management.html";
                        if (userId > 0)
                        {
                            pagination.AddProperty("u", userId.ToString());
                        }
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            pagination.AddProperty("s", search);
                        }
                    }
                }
            }

        }
    }
}
