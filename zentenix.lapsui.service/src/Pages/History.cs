/*
 * Renders the paginated audit-history page. ProcessPostAuthInputs reads the session-backed request
 * data into four pieces of state: a day, a text filter, a mask of action flags, and a start/limit
 * window. BuildHTML then uses only those fields to count and read matching log entries and lay
 * them out as a table. The same state is echoed back into the filter form and into every
 * pagination link, so moving between pages keeps the active filters. Initialize sets the defaults,
 * ProcessPostAuthInputs overwrites them, and BuildHTML has to run after both.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Pages
{
    /// <summary>
    /// Access needs the base page checks plus the ViewHistory bit in the user's settings, and the
    /// output fills the content section of the shared index.html template.
    /// </summary>
    [DResourceAttr("history.html", 1, 1)]
    class History : TemplatePage
    {
        /// <summary>
        /// Null means no date filter. When set, only its year, month and day are used, to build a
        /// whole-day UTC range in BuildHTML.
        /// </summary>
        private DateTime? selectedDate = null;
        private string? filter = null;
        /// <summary>
        /// A bit set of HistoryAction flags built by OR-ing the checked boxes. It is compared with
        /// HistoryActionHelper.All() to decide whether it has to be carried in page links.
        /// </summary>
        private HistoryAction actionFilter;
        private const int DEFAULT_LIMIT = 50;
        /// <summary>
        /// Page size is capped. A requested limit of 500 becomes 200, a negative limit falls back
        /// to 50, and 0 passes through unchanged.
        /// </summary>
        private const int MAX_LIMIT = 200;
        private const string INPUT_DATE_FORMAT = "yyyy-MM-dd";
        /// <summary>
        /// Offset of the first entry shown. It is clamped to zero or more, but not to the total
        /// count.
        /// </summary>
        private int start = 0;
        private int limit = DEFAULT_LIMIT;

        public History()
        {
            TemplateName = "index.html";
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) return false;
            // The masked comparison needs every bit of ViewHistory to be set, so no other setting
            // grants access to this page.
            return (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory) == LAPSDB.ActiveDirectory.User.UserSetting.ViewHistory;
        }

        public override void Initialize()
        {
            base.Initialize();
            PageTitle = Builder.GetLanguageString("pages_History_Title");
            // Every action starts selected, so a first visit with no actions field shows all
            // entries.
            actionFilter = HistoryActionHelper.All();
        }

        public override void ProcessPostAuthInputs()
        {
            // Both the value and its filtering come through session-backed post data.
            // TryParseExact with the invariant culture accepts only the four-digit-year,
            // two-digit-month, two-digit-day form with dashes that the date input sends.
            string? dateString = Builder.RequestData.GetString("date", null, Request.PostDataType.Session, ExtensionMethods.FilterType.Clean, ExtensionMethods.FilterFlags.FilterDate);
            if (!string.IsNullOrWhiteSpace(dateString))
            {
                if (DateTime.TryParseExact(dateString, INPUT_DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
                {
                    selectedDate = parsed;
                }
                else
                {
                    // An unparseable value clears the date filter. A blank value leaves the field
                    // as it was, which is null at this point.
                    selectedDate = null;
                }
            }

            filter = Builder.RequestData.GetString("filter", null, Request.PostDataType.Session, ExtensionMethods.FilterType.Clean, ExtensionMethods.FilterFlags.FilterText);
            // Whitespace-only text is stored as null, so the query and the form both treat it as
            // no filter.
            if (string.IsNullOrWhiteSpace(filter)) filter = null;

            actionFilter = HistoryActionHelper.All(); // defaults to all
            if (Builder.RequestData.ContainsKey("actions")) // `actions` is a multi-select checkbox, so the checked values are passed as `actions[]`.
            {
                Log.Write("Processing filter actions...");
                // The mask is reset to zero before OR-ing, so only the boxes checked in this
                // request count. For example, posted values 1 and 4 give a mask of 5.
                actionFilter = 0;
                long[] filterFlags = Builder.RequestData.GetIntArray("actions", Request.PostDataType.Session);
                foreach (long action in filterFlags)
                {
                    actionFilter |= (HistoryAction)action;
                }
                // The combined mask goes through RemoveHiddenItems before it is used for querying
                // or for re-checking boxes.
                actionFilter = HistoryActionHelper.RemoveHiddenItems(actionFilter);
            }

            start = Builder.RequestData.GetInt32("start", 0, Request.PostDataType.Session);
            limit = Builder.RequestData.GetInt32("limit", DEFAULT_LIMIT, Request.PostDataType.Session);
            // Values that don't parse fall back to 0 and 50. A negative offset is raised to 0.
            if (start < 0) start = 0;

            if (limit < 0)
            {
                limit = DEFAULT_LIMIT;
            }
            else if (limit > MAX_LIMIT)
            {
                limit = MAX_LIMIT;
            }
        }

        private void addPagination(StringBuilder htmlBuilder, long historyCount)
        {
            // Links are drawn only when matches exceed one page. For example, 120 matches with a
            // limit of 50 gives pagination, while 40 matches gives none. The count is narrowed to
            // int for the component.
            if (historyCount > limit)
            {
                using (Pagination p = new Pagination(htmlBuilder, start, limit, (int)historyCount, null))
                {
                    p.PageURL = "history.html";
                    p.Align = Alignment.Right;
                    if (selectedDate != null)
                        p.AddProperty("date", $"{selectedDate:yyyy-MM-dd}");
                    if (!string.IsNullOrWhiteSpace(filter))
                        p.AddProperty("filter", filter.HTMLEncode(false));
                    HistoryAction allActions = HistoryActionHelper.All();
                    // The numeric mask is carried only when at least one action is unchecked. With
                    // everything selected it is omitted, and the next request's default of all
                    // gives the same result.
                    if ((actionFilter & allActions) != allActions)
                        p.AddProperty("actions", ((long)actionFilter).ToString());
                }
            }
        }

        private void addActionFilterItem(DivDeferred dropdown, HistoryAction action)
        {
            HistoryLogFormatting.ActionInfo actionInfo = HistoryLogFormatting.GetActionInfo(action, Builder.Session.Language);
            // Each checkbox posts the action's numeric flag under actions[], which
            // ProcessPostAuthInputs ORs back together. A box is pre-checked when all of that
            // action's bits are in the current mask.
            dropdown.AppendFormat("<a class=\"dropdown-item dropdown-checkbox\" href=\"#\"><input type=\"checkbox\" name=\"actions[]\" class=\"mr-1\" value=\"{0}\"{4}>{1}{2} {3}</a>", (long)action, LineAwesome.ToItalicOrEmpty(actionInfo.PrimaryIcon, actionInfo.Colour), LineAwesome.ToItalicOrEmpty(actionInfo.SecondaryIcon, actionInfo.Colour), actionInfo.LanguageString, (actionFilter & action) == action ? " checked" : "");
        }

        private void addActionFilterDropdown(StringBuilder htmlBuilder)
        {
            using (new Div(htmlBuilder, new ComponentAttributes(classList: new string[] { "dropdown dd-history mr-4" })))
            {
                using (Button btn = new Button(htmlBuilder, new ComponentAttributes(id: "ddm-filter-action", classList: new string[] { "dropdown-toggle" })))
                {
                    btn.Type = Button.ButtonType.Button;
                    btn.Style = Button.ButtonStyle.Secondary;
                    btn.Icon = LineAwesomeIcon.Filter;
                    btn.Attributes.AddCustomAttribute("data-toggle", "dropdown");
                    btn.Attributes.AddCustomAttribute("aria-haspopup", "true");
                    btn.Attributes.AddCustomAttribute("aria-expanded", "false");
                    btn.Text = Builder.GetLanguageString("pages_History_ActionsDropdown");
                }
                using (DivDeferred div = new DivDeferred(htmlBuilder, new ComponentAttributes(classList: new string[] { "dropdown-menu" })))
                {
                    div.Attributes.AddCustomAttribute("aria-labelledby", "ddm-filter-action");
                    div.Initialise();
                    // These two links carry no input. They are marked only by the dd-all and
                    // dd-none classes.
                    div.Append("<a class=\"dropdown-item dropdown-checkbox-toggle dd-all\" href=\"#\">" + Builder.GetLanguageString("button_SelectAll") + "</a>");
                    div.Append("<a class=\"dropdown-item dropdown-checkbox-toggle dd-none\" href=\"#\">" + Builder.GetLanguageString("button_SelectNone") + "</a>");

                    // For each category, a header is emitted followed by one checkbox per action
                    // in that category, in the order ByCategory yields them.
                    IReadOnlyDictionary<HistoryActionCategory, List<HistoryAction>> actions = HistoryActionHelper.ByCategory();
                    foreach (KeyValuePair<HistoryActionCategory, List<HistoryAction>> pair in actions)
                    {
                        div.Append("<h6 class=\"dropdown-header\">" + Builder.GetLanguageString(HistoryActionHelper.CategoryLanguageString(pair.Key)) + "</h6>");
                        foreach (HistoryAction action in pair.Value)
                        {
                            addActionFilterItem(div, action);
                        }
                    }
                }
            }
        }

        private void addFilterHeader(StringBuilder htmlBuilder)
        {
            using (Form header = new Form(htmlBuilder, new FormAttributes(classList: new string[] { "card-header history-filter-form" })))
            {
                // The form posts back to this page, so its date, filter and actions[] fields feed
                // ProcessPostAuthInputs on the next request.
                header.Method = Form.PostMethod.Post;
                header.Initialise();
                using (FormGroup grpDate = new FormGroup(htmlBuilder))
                {
                    using (Label lbl = new Label(htmlBuilder, "hist-date"))
                    {
                        lbl.Append(Builder.GetLanguageString("pages_History_Filter_Date"));
                    }
                    using (Input inp = new Input(htmlBuilder, Input.InputType.Date, new ComponentAttributes("hist-date", "date")))
                    {
                        inp.Placeholder = "Date";
                        if (selectedDate.HasValue)
                            inp.Value = selectedDate.Value.ToString(INPUT_DATE_FORMAT);
                    }
                }
                using (FormGroup grpFilter = new FormGroup(htmlBuilder))
                {
                    using (Label lbl = new Label(htmlBuilder, "hist-filter"))
                    {
                        lbl.Append(Builder.GetLanguageString("pages_History_Filter_Search"));
                    }
                    using (Input inp = new Input(htmlBuilder, Input.InputType.Text, new ComponentAttributes("hist-filter", "filter")))
                    {
                        inp.Placeholder = "...";
                        if (!string.IsNullOrWhiteSpace(filter))
                            inp.Value = filter;
                    }
                }
                addActionFilterDropdown(htmlBuilder);
                using (Button filter = new Button(htmlBuilder))
                {
                    filter.Type = Button.ButtonType.Submit;
                    filter.Style = Button.ButtonStyle.Success;
                    filter.Icon = LineAwesomeIcon.Search;
                    filter.Text = Builder.GetLanguageString("button_Filter");
                }
            }
        }

        public override void BuildHTML()
        {
            StringBuilder builder = new StringBuilder();
            // The finally adds whatever was built to the template's content section. That includes
            // the early return for no results and an exception thrown part-way.
            try
            {
                // The navbar comes from constructing and disposing the component with History as
                // the current page. The block body stays empty.
                using (MainNavbar navbar = new MainNavbar(builder, Builder.Session, UserObject, MainNavbar.Pages.History))
                {

                }

                using (Main main = new Main(builder, new ComponentAttributes(classList: new string?[] { "container page-container box-shadow" })))
                {
                    using (HeaderText head = new HeaderText(builder, 1))
                    {
                        head.Append("<i class=\"la la-history text-primary\"></i> " + Builder.GetLanguageString("navigation_Menu_History"));
                    }

                    using (Div container = new Div(builder, new ComponentAttributes(classList: new string[] { "card" })))
                    {
                        addFilterHeader(builder);

                        using (Div cardContent = new Div(builder, new ComponentAttributes(classList: new string[] { "card-body" })))
                        {
                            // These locals shadow the start field, which is why the row offset is
                            // passed later as this.start.
                            DateTime? start = null;
                            DateTime? finish = null;
                            if (selectedDate != null)
                            {
                                // A selected day becomes a UTC range from 00:00:00 to 23:59:59.
                                // The same bounds go to both the count and the read, so totals and
                                // rows agree.
                                start = new DateTime(selectedDate.Value.Year, selectedDate.Value.Month, selectedDate.Value.Day, 0, 0, 0, DateTimeKind.Utc);
                                finish = new DateTime(selectedDate.Value.Year, selectedDate.Value.Month, selectedDate.Value.Day, 23, 59, 59, DateTimeKind.Utc);
                            }
                            // The count decides between the empty message and the table, and
                            // supplies the total for the pagination links.
                            long historyCount = HistoryLog.CountEntries(start, finish, filter, actionFilter);

                            if (historyCount == 0)
                            {
                                using (Card card = new Card(builder))
                                {
                                    card.Append(Builder.GetLanguageString("pages_History_NoHistoryData"));
                                }
                                // Returning leaves the using blocks, which closes the open
                                // card-body, card and main elements before the finally runs.
                                return;
                            }

                            addPagination(builder, historyCount);
                            // Reads at most limit rows from offset this.start, using the same date
                            // range, text and mask as the count.
                            IReadOnlyList<HistoryLog> history = HistoryLog.ReadHistory(start, finish, filter, actionFilter, this.start, limit);
                            using (Table table = new Table(builder, new ComponentAttributes(classList: new string[] { "history-table" })))
                            {
                                table.Responsive = true;
                                table.AddHeader(null, Builder.GetLanguageString("pages_History_TableHeader_Time"), Builder.GetLanguageString("pages_History_TableHeader_Action"), Builder.GetLanguageString("pages_History_TableHeader_User"), Builder.GetLanguageString("pages_History_TableHeader_IP"), Builder.GetLanguageString("pages_History_TableHeader_Message"));

                                foreach (HistoryLog log in history)
                                {
                                    Row row = table.AddRow();
                                    row.AddCell(ConfigHelpers.ToFormattedDateTime(log.Timestamp, true), new ComponentAttributes(classList: new string[] { "history-date" }));
                                    HistoryLogFormatting.ActionInfo actionInfo = HistoryLogFormatting.GetActionInfo(log.Action, Builder.Session.Language);
                                    string actionHTML = "";
                                    // The primary icon carries the action's language string and
                                    // the secondary one does not. Either is skipped when it is
                                    // None, so the cell can end up empty.
                                    if (actionInfo.PrimaryIcon != LineAwesomeIcon.None) actionHTML += LineAwesome.ToItalic(actionInfo.PrimaryIcon, actionInfo.Colour, actionInfo.LanguageString);
                                    if (actionInfo.SecondaryIcon != LineAwesomeIcon.None) actionHTML += LineAwesome.ToItalic(actionInfo.SecondaryIcon, actionInfo.Colour);
                                    row.AddCell(actionHTML, new ComponentAttributes(classList: new string[] { "history-icon" }));
                                    // The username is HTML-encoded, while the IP address is
                                    // written as stored. A blank value becomes a non-breaking
                                    // space.
                                    row.AddCell(string.IsNullOrWhiteSpace(log.Username) ? "&nbsp;" : log.Username.HTMLEncode(), null);
                                    row.AddCell(string.IsNullOrWhiteSpace(log.IPAddress) ? "&nbsp;" : log.IPAddress, null);
                                    // The message is fully encoded first, and then only the strong
                                    // tag is restored, in both the &#47; and the / encodings, so
                                    // that bold text is the only markup that survives.
                                    string message = log.Message.HTMLEncode();
                                    message = message.Replace("&lt;strong&gt;", "<strong>").Replace("&lt;&#47;strong&gt;", "</strong>").Replace("&lt;/strong&gt;", "</strong>");
                                    row.AddCell(message, new ComponentAttributes(classList: new string[] { "history-msg" }));
                                }

                                // Pagination is drawn both above and below the table, from the
                                // same count.
                                addPagination(builder, historyCount);
                            }
                        }
                    }
                }
            }
            finally
            {
                AddPageSection("<!--CONTENT-->", builder.ToString(), true);
            }
        }
    }
}
