/*
 * Renders the HTML fragment for the users-and-groups settings page. It shows either a top-level
 * list of groups and explicitly added users or, when a positive group id is posted, the members of
 * that one group. ProcessPostAuthInputs reads and clamps the group, paging and search inputs into
 * the private fields. BuildHTML then uses those fields to pick the count and page queries, draw a
 * table with one row per user, and wrap it in a control bar above and below plus a pagination
 * menu. Access needs the edit-settings or manage-self-service flag, and the edit-settings flag
 * also decides which admin actions the row and bar menus offer.
 */
using System;
using System.Collections.Generic;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Bootstrap.Dropdowns;
using zentenix.http.Components.Bootstrap.Navbar;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.remote;
using zentenix.lapsui.remote.common;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using UserOptions = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;
using AnchorDropDown = zentenix.http.Components.Bootstrap.AnchorDropDown;

namespace zentenix.lapsui.service.Ajax.Settings.Sections.Users
{
    [DResourceAttr("config-usersandgroups.html", 1, 1)]
    internal class SectionUsersAndGroups : AjaxResource
    {
        #region Private Fields

        /// <summary>
        /// Selects the view: zero or less gives the top-level list, a positive value lists that
        /// group's members; it also drives which row and bar menus are built.
        /// </summary>
        private long _groupID;
        /// <summary>
        /// Page size; the value read in ProcessPostAuthInputs replaces it, and anything outside 1
        /// to 1000 falls back to 30.
        /// </summary>
        private int _limit = 30;
        /// <summary>
        /// Offset of the first row of the current page, passed to the page query and to Pagination;
        /// clamped to zero or more.
        /// </summary>
        private int _start;
        /// <summary>
        /// Search text after tag stripping and encoding, or null when none was posted; the same
        /// value filters both the count and the page query and is echoed into the search box and
        /// page links.
        /// </summary>
        private string _search;

        #endregion

        #region Initialisation

        public SectionUsersAndGroups() { }

        #endregion

        #region Overrides

        /// <summary>
        /// Base authorisation must pass first; after that, holding either of two permission flags
        /// is enough.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized())
            {
                return false;
            }

            // Each flag is tested by masking, so all of its bits must be set; a self-service
            // manager without edit-settings still gets the page, just with fewer admin actions.
            return (UserObject.Settings & UserOptions.CanEditSettings) == UserOptions.CanEditSettings ||
                   (UserObject.Settings & UserOptions.CanManageSelfService) == UserOptions.CanManageSelfService;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // A missing group value reads as 0, which selects the top-level list.
            _groupID = Builder.RequestData.GetInt64("group", 0, Request.PostDataType.All);
            _start = Builder.RequestData.GetInt32("start", 0, Request.PostDataType.All, false);
            // A missing limit reads as 0, which the range check below turns into 30.
            _limit = Builder.RequestData.GetInt32("limit", 0, Request.PostDataType.All, false);
            _search = Builder.RequestData.GetString("search", null, Request.PostDataType.All, ExtensionMethods.FilterType.TagStrip | ExtensionMethods.FilterType.Encode);
            // Negative offsets are reset so the queries and Pagination never receive a start below
            // zero.
            if (_start < 0)
            {
                _start = 0;
            }

            // Examples: limit 0 or 5000 becomes 30, while 1000 is kept as is.
            if (_limit is < 1 or > 1000)
            {
                _limit = 30;
            }
        }

        public override void BuildHTML()
        {
            long totalUserCount = 0;
            IReadOnlyList<User> users = null;

            // Group view: the group must load before anything else is drawn, and its header, back
            // link and hidden id come before the table.
            if (_groupID > 0)
            {
                User group = new User();
                // An unknown id renders only an alert and returns, so no table, control bars or
                // pagination appear.
                if (!group.LoadByID(_groupID))
                {
                    using Alert a = new Alert(Builder.HTMLContent);
                    a.Append(Builder.GetLanguageString("settings_Users_GroupNotFound"));
                    return;
                }

                // Puts the current group id into a hidden input named group-id in the rendered
                // page.
                using (Input g = new Input(Builder.HTMLContent, Input.InputType.Hidden, "group-id"))
                {
                    g.Value = _groupID.ToString();
                }

                using (_ = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "d-flex justify-content-between mb-2")))
                {
                    using (HeaderText h = new HeaderText(Builder.HTMLContent, 4))
                    {
                        // The localised format string receives the group's domain first and its
                        // username second.
                        h.AppendFormat(Builder.GetLanguageString("settings_Users_MembersOfGroup"), group.SafeDomain, group.SafeUsername);
                    }

                    using (Anchor backButton = new Anchor(Builder.HTMLContent, "config.html?section=users", new ComponentAttributes(null, null, "btn btn-outline-primary")))
                    {
                        backButton.Icon = LineAwesomeIcon.ClockRotateLeftSolid;
                        backButton.Append(Builder.GetLanguageString("button_Back"));
                    }
                }

                // Count and page use the same group and search, so the pagination total matches
                // the filtered rows.
                totalUserCount = User.CountGroupMembers(_groupID, _search);
                users = User.AllGroupMembers(_groupID, _start, _limit, _search);
            }
            else
            {
                // Top-level view: count and page come from the groups-and-explicit-users queries
                // with the same search filter.
                totalUserCount = User.CountGroupsAndExplicitUsers(_search);
                users = User.AllGroupsAndExplicitUsersLimited(_start, _limit, true, _search);
            }

            // The top bar is drawn before the table, and the bottom bar is drawn only after the
            // pagination menu.
            AddControlMenu(true);

            using (Table userTable = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "table-hover user-list selectable")))
            {
                userTable.Responsive = true;
                userTable.IncludeOverlay = true;
                userTable.ContainerMinHeightLarge = true;

                using (Row header = userTable.AddHeader())
                {
                    // Header cells are raw HTML; the select-all checkbox pairs with the
                    // user-select checkbox in each row.
                    header.AddCell("<input type=\"checkbox\" class=\"select-all\" title=\"" + Builder.GetLanguageString("label_SelectAllUsers") + "\" />");
                    header.AddCell("<span class=\"sr-only\">" + Builder.GetLanguageString("label_UserGroup") + "</span>");
                    header.AddCell(Builder.GetLanguageString("label_Username"));
                    header.AddCell(Builder.GetLanguageString("label_DisplayName"));
                    header.AddCell(Builder.GetLanguageString("label_Domain"));
                    header.AddCell(Builder.GetLanguageString("label_SpecialSettings"));
                }

                // A null or empty list is treated like no results: the table gets empty rows and
                // shows its overlay instead of user rows.
                if (users == null || users.Count == 0)
                {
                    userTable.AddEmptyRows(4, 6);
                    userTable.DisplayOverlay = true;
                    using (Div noUserDiv = new Div(userTable.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                    {
                        using (HeaderText noResTitle = new HeaderText(userTable.OverlayBuilder, 2))
                        {
                            noResTitle.Append(Builder.GetLanguageString("settings_Users_NoUsersFound"));
                        }

                        using (Paragraph message = new Paragraph(userTable.OverlayBuilder))
                        {
                            // The wording depends on the view: one message when a group is being
                            // listed, another for the top-level list.
                            if (_groupID > 0)
                            {
                                message.Append(Builder.GetLanguageString("settings_users_NoUsersFound_NotEnumerated"));
                            }
                            else
                            {
                                message.Append(Builder.GetLanguageString("settings_users_NoUsersFound_ProblemOccurred"));
                            }
                        }
                    }
                }
                else
                {
                    foreach (User u in users)
                    {
                        AddUserRow(userTable, u);
                    }
                }
            }

            AddPaginationMenu(totalUserCount);
            AddControlMenu(false);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Adds one row whose six cells follow the header order: selection checkbox, type icon,
        /// name dropdown, display name, domain and permission icons. The admin flag is read again
        /// for each row.
        /// </summary>
        private void AddUserRow(Table userTable, User usr)
        {
            bool isFromAdmin = (UserObject.Settings & UserOptions.CanEditSettings) == UserOptions.CanEditSettings;

            using (Row r = userTable.AddRow())
            {
                // Every row checkbox uses the same name, cu-user[], with the UserID as its value,
                // so several selected users are posted together.
                r.AddCell(string.Format("<input type=\"checkbox\" class=\"user-select\" name=\"cu-user[]\" value=\"{0}\" title=\"{1}\" />", usr.UserID,
                    Builder.GetLanguageString("label_SelectThisUser")));

                // The IsGroup flag picks the group or user icon, with a screen-reader label beside
                // it.
                if ((usr.Settings & UserOptions.IsGroup) == UserOptions.IsGroup)
                {
                    r.AddCell("<i class=\"la la-users\"></i><span class=\"sr-only\">" + Builder.GetLanguageString("label_Group") + "</span>",
                        new ComponentAttributes(null, null, "cell-icon"));
                }
                else
                {
                    r.AddCell("<i class=\"la la-user\"></i><span class=\"sr-only\">" + Builder.GetLanguageString("label_User") + "</span>",
                        new ComponentAttributes(null, null, "cell-icon"));
                }

                using (Cell c = r.InitialiseCell())
                {
                    c.Initialise();
                    // In group view the name menu offers only self-service and, for admins,
                    // disabling two-factor; group-only and access actions appear only in the
                    // top-level list.
                    if (_groupID > 0)
                    {
                        using (AnchorDropDown colUserControlsName = new AnchorDropDown(Builder.HTMLContent, usr.SafeUsername))
                        {
                            colUserControlsName.AddMenuItem(Builder.GetLanguageString("settings_Users_SelfService"), "#", null, "btn-edit-user-selfserv",
                                LineAwesomeIcon.EnvelopeSolid);
                            // Disabling two-factor is offered only to admins and only when the
                            // user has a two-factor key.
                            if (isFromAdmin && usr.TwoFactorKey != null)
                            {
                                colUserControlsName.AddMenuItem(
                                    Builder.GetLanguageString("action_DisableTwoFactor"), "#", null, "btn-edit-user-disable-tfa",
                                    LineAwesomeIcon.LockOpenSolid);
                            }
                        }
                    }
                    else
                    {
                        using (AnchorDropDown colUserControlsName = new AnchorDropDown(Builder.HTMLContent, usr.SafeUsername))
                        {
                            // Only groups get View Members, a real link that reloads this section
                            // with group set to the row's UserID; the other items use "#" plus a
                            // class.
                            if ((usr.Settings & UserOptions.IsGroup) == UserOptions.IsGroup)
                            {
                                colUserControlsName.AddMenuItem(
                                    Builder.GetLanguageString("settings_Users_ViewMembers"),
                                    string.Format("config.html?section=users&group={0}", usr.UserID), LineAwesomeIcon.SearchPlusSolid);
                            }

                            if (isFromAdmin)
                            {
                                colUserControlsName.AddMenuItem(Builder.GetLanguageString("settings_Users_RateLimits"), "#", null, "btn-edit-user-ratelimit",
                                    LineAwesomeIcon.HourglassEndSolid);
                            }

                            colUserControlsName.AddMenuItem(Builder.GetLanguageString("settings_Users_SelfService"), "#", null, "btn-edit-user-selfserv",
                                LineAwesomeIcon.EnvelopeSolid);
                            if (isFromAdmin)
                            {
                                colUserControlsName.AddMenuItem(Builder.GetLanguageString("settings_Users_UserAccess"), "#", null, "btn-edit-user-site",
                                    LineAwesomeIcon.GlobeSolid);
                                if (usr.TwoFactorKey != null)
                                {
                                    colUserControlsName.AddMenuItem(
                                        Builder.GetLanguageString("action_DisableTwoFactor"), "#", null, "btn-edit-user-disable-tfa",
                                        LineAwesomeIcon.LockOpenSolid);
                                }

                                if ((usr.Settings & UserOptions.IsGroup) == UserOptions.IsGroup)
                                {
                                    colUserControlsName.AddMenuItem(Builder.GetLanguageString("settings_Users_RefreshGroup"), "#", null, "btn-refresh-group",
                                        LineAwesomeIcon.UserSyncSolid);
                                }

                                // Only one bypass item is shown, and its label follows the current
                                // CanBypassExpiredAccount flag: the disable text when it is set,
                                // the enable text when it is not.
                                if ((usr.Settings & UserOptions.CanBypassExpiredAccount) == UserOptions.CanBypassExpiredAccount)
                                {
                                    colUserControlsName.AddMenuItem(Builder.GetLanguageString("action_DisableAccExpBypass"), "#", null, "btn-edit-user-enable-aeb",
                                        LineAwesomeIcon.UserClockSolid);
                                }
                                else
                                {
                                    colUserControlsName.AddMenuItem(Builder.GetLanguageString("action_EnableAccExpBypass"), "#", null, "btn-edit-user-disable-aeb",
                                        LineAwesomeIcon.UserClockSolid);
                                }
                            }
                        }
                    }
                }

                // The display name is HTML-encoded before insertion; a non-breaking space keeps
                // the cell from being empty when it is null.
                r.AddCell(usr.DisplayName != null ? System.Net.WebUtility.HtmlEncode(usr.DisplayName) : "&nbsp;");
                // The domain falls back to a localised placeholder when it is null.
                r.AddCell(usr.Domain ?? Builder.GetLanguageString("settings_Users_DomainNotSpecified"));

                // Stays a non-breaking space unless at least one permission icon is collected
                // below.
                string special = "&nbsp;";
                List<string> specialItems = new List<string>();
                if (usr.TwoFactorKey != null)
                {
                    specialItems.Add(string.Format("<span class=\"la la-key\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_TwoFactor")));
                }
                // Because of the else-if, edit-settings outranks self-service management: a user
                // with both flags shows only the cog icon.
                if ((usr.Settings & UserOptions.CanEditSettings) == UserOptions.CanEditSettings)
                {
                    specialItems.Add(string.Format("<span class=\"la la-cog\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_EditSettings")));
                }
                else if ((usr.Settings & UserOptions.CanManageSelfService) == UserOptions.CanManageSelfService)
                {
                    specialItems.Add(string.Format("<span class=\"la la-user-friends\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_EditSelfService")));
                }
                if ((usr.Settings & UserOptions.CanViewHistory) == UserOptions.CanViewHistory)
                {
                    specialItems.Add(string.Format("<span class=\"la la-history\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_ViewHistory")));
                }
                if ((usr.Settings & UserOptions.CanViewReports) == UserOptions.CanViewReports)
                {
                    specialItems.Add(string.Format("<span class=\"la la-scroll\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_ViewReports")));
                }
                // The self-service icon appears when a self-service count for the user is above
                // zero or the self-service-account flag is set; the count is fetched once for each
                // row.
                if (SelfService.Count(usr.UserID, false) > 0 || (usr.Settings & UserOptions.IsSelfServiceAccount) == UserOptions.IsSelfServiceAccount)
                {
                    specialItems.Add(string.Format("<span class=\"la la-user-check\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_SelfService")));
                }
                if ((usr.Settings & UserOptions.CanBypassExpiredAccount) == UserOptions.CanBypassExpiredAccount)
                {
                    specialItems.Add(string.Format("<span class=\"la la-exclamation-triangle\" title=\"{0}\"></span>",
                        Builder.GetLanguageString("settings_Users_Label_BypassExpiredChecks")));
                }
                if (specialItems.Count > 0)
                {
                    // Example: a two-factor key and view-history give the key and history spans
                    // joined by one space.
                    special = string.Join(" ", specialItems);
                }

                using (Cell c = r.InitialiseCell())
                {
                    c.Initialise();
                    // The icons sit inside an anchor with the help-user-status class and an href
                    // of "#".
                    using (Anchor ss = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes(null, null, "help-user-status")))
                    {
                        ss.Append(special);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the action bar; isTop decides the id suffixes, whether the search box is added,
        /// and whether the edit dropdown opens upward.
        /// </summary>
        private void AddControlMenu(bool isTop)
        {
            bool isFromAdmin = (UserObject.Settings & UserOptions.CanEditSettings) == UserOptions.CanEditSettings;

            using (Navbar userControls = new Navbar(Builder.HTMLContent, new ComponentAttributes(null, null, "px-0")))
            {
                // The bar is rendered twice per page, so the top and bottom copies need different
                // collapse ids.
                userControls.CollapseID = "user-controls-" + (isTop ? "top" : "bottom");
                userControls.ToggleCollapseHint = Builder.Session.Language.GetString("navbar_ToggleControls");
                userControls.ResponsiveBehaviour = Navbar.ResponsiveBehaviourType.Yes;
                userControls.Theme = Navbar.NavbarTheme.Light;
                userControls.Placement = Navbar.NavbarPlacement.Default;
                userControls.CollapseClasses = "user-list-controls ml-auto";
                userControls.Attributes.AddClass("justify-content-end");

                // Only the top bar gets the search box, pre-filled with the current search text.
                if (isTop)
                {
                    // add search box
                    NavbarSearch search = new NavbarSearch();
                    search.SearchFieldID = "user-search";
                    search.SearchFieldText = _search;
                    search.AddSubmitButton("user-controls-search", null, Builder.GetLanguageString("label_Search"));
                    search.AddClearButton("user-controls-search-clear", null, Builder.GetLanguageString("label_Clear"));

                    userControls.AddNavbarItem(search);
                }

                // An admin in group view gets only a refresh button carrying the group id in
                // data-value. A non-admin in group view falls through to the else branch and gets
                // the edit dropdown.
                if (isFromAdmin && _groupID > 0)
                {
                    // when viewing a group's members, append a refresh button for that group
                    userControls.AddNavbarItem(null, "btn-refresh-selected-group", Builder.GetLanguageString("button_RefreshGroup"),
                        Builder.GetLanguageString("button_RefreshGroup"), "#", LineAwesomeIcon.UserSyncSolid).Attributes.AddCustomAttribute("data-value", _groupID.ToString());
                }
                else
                {
                    // otherwise append the default user buttons
                    if (isFromAdmin)
                    {
                        userControls.AddNavbarItem(null, "btn-new-user", Builder.GetLanguageString("button_NewUserGroup"),
                            Builder.GetLanguageString("button_NewUserGroup"), "#", LineAwesomeIcon.UserPlusSolid);
                    }

                    // The dropdown id also takes the top or bottom suffix so both copies stay
                    // distinct.
                    NavbarDropdown editUserButton = userControls.AddNavbarDropdownItem("btn-edit-user-dropdown-" + (isTop ? "top" : "bottom"),
                        Builder.GetLanguageString("button_EditUser"),
                        Builder.GetLanguageString("button_EditUser"), "#", LineAwesomeIcon.GlobeSolid, false);
                    // The bottom copy opens upward.
                    editUserButton.DropUp = !isTop;
                    // The dropdown and its items carry req-selected-user, and the items also start
                    // with the disabled class.
                    editUserButton.Attributes.AddClass("req-selected-user");

                    if (isFromAdmin)
                    {
                        editUserButton.AddDropdownItem(Builder.GetLanguageString("settings_Users_RateLimits"), "#", LineAwesomeIcon.HourglassEndSolid,
                            Builder.GetLanguageString("settings_Users_RateLimits"), new ComponentAttributes(null, null, "btn-edit-selected-user-ratelimit req-selected-user disabled"));
                    }
                    // Self-service is the only edit item added without the admin check, matching
                    // the self-service permission that also grants access to the page.
                    editUserButton.AddDropdownItem(Builder.GetLanguageString("settings_Users_SelfService"), "#", LineAwesomeIcon.HourglassEndSolid,
                        Builder.GetLanguageString("settings_Users_SelfService"), new ComponentAttributes(null, null, "btn-edit-selected-user-selfserv req-selected-user disabled"));
                    if (isFromAdmin)
                    {
                        editUserButton.AddDropdownItem(Builder.GetLanguageString("settings_Users_UserAccess"), "#", LineAwesomeIcon.HourglassEndSolid,
                            Builder.GetLanguageString("settings_Users_UserAccess"), new ComponentAttributes(null, null, "btn-edit-selected-user-site req-selected-user disabled"));
                    }

                    if (isFromAdmin)
                    {
                        userControls.AddNavbarItem(null, "btn-del-user req-selected-user disabled", Builder.GetLanguageString("button_Remove"),
                            Builder.GetLanguageString("button_Remove"), "#", LineAwesomeIcon.UserTimesSolid);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the link for this view. Example: group 5 and search "bob" give
        /// "/config.html?section=users&amp;group=5&amp;search=bob".
        /// </summary>
        private string GetTargetURL(bool includeSearch)
        {
            string urlPro = "/config.html?section=users";
            if (_groupID > 0)
            {
                urlPro += string.Format("&group={0}", _groupID);
            }

            // A null, empty or whitespace-only search is left out of the URL.
            if (includeSearch && !string.IsNullOrWhiteSpace(_search))
            {
                urlPro = urlPro + "&search=" + _search;
            }

            return urlPro;
        }

        /// <summary>
        /// Example with a limit of 30: a total of 25 returns without a menu, while a total of 30 or
        /// more renders it.
        /// </summary>
        private void AddPaginationMenu(long totalUserCount)
        {
            if (totalUserCount < _limit)
            {
                return;
            }

            using Pagination p = new Pagination(Builder.HTMLContent, _start, _limit, totalUserCount);
            p.Align = Alignment.Centre;
            p.DefaultStart = 0;
            // The page URL keeps the group and search, so moving between pages stays inside the
            // same filtered view.
            p.PageURL = GetTargetURL(true);
        }

        #endregion
    }
}
