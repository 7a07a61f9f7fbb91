/*
 * Renders the HTML for a computer search. It reads paging inputs, queries Active Directory for
 * matching computers, groups the returned page by container and drops containers the signed-in
 * user may not see. It then writes a table with one section per container, followed by pagination
 * links. ProcessPreAuthInputs must run before BuildComputerList, because it sets the Start and
 * Limit values the query uses. The container permissions gathered while grouping decide which
 * buttons, checkboxes, links and icon columns appear, and admin accounts get a fixed broad
 * permission set instead. A second class lists Entra devices for one tenant in a simpler
 * single-section table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.History;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.service.Ajax.Computers.ComputerList.DataStructures;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;
using zentenix.system.ExtensionMethods;
using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.lapsui.entra;
using zentenix.log;
using UserObjectSettings = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerList
{
    /// <summary>
    /// Search results page for computers, optionally scoped to one container passed to the base
    /// class. The search term and flags come in through the constructor, and paging comes from the
    /// request.
    /// </summary>
    internal class SearchComputerList : ContainerComputerListBase
    {
        #region Properties

        /// <summary>
        /// Raw, unencoded search term. A null or whitespace value means no query is run and only
        /// the empty-result overlay and the expanded refine form are rendered.
        /// </summary>
        string Search;
        /// <summary>
        /// When true, container headers show the plain encoded path instead of a link to that
        /// container's page.
        /// </summary>
        bool ForceSearch;
        /// <summary>
        /// Passed to the directory search to also match computer descriptions, and echoed back as
        /// the hidden scdesc input so the setting survives paging.
        /// </summary>
        bool SearchDescription;
        /// <summary>
        /// Start is never assigned this constant directly, but it already defaults to 0 as an int
        /// field, so both agree.
        /// </summary>
        const int PAGINATION_DEFAULT_START = 0;
        const int PAGINATION_DEFAULT_LIMIT = 30;
        /// <summary>
        /// Limit bounds applied in ProcessPreAuthInputs: requests below 10 are raised to 10, and
        /// requests above 150 are lowered to 150.
        /// </summary>
        const int PAGINATION_MIN_LIMIT = 10;
        const int PAGINATION_MAX_LIMIT = 150;
        /// <summary>
        /// Zero-based offset into the full result set, handed to the search and the paginator.
        /// </summary>
        int Start;
        /// <summary>
        /// Page size. It stays 30 unless the request carries a valid limit value.
        /// </summary>
        int Limit = PAGINATION_DEFAULT_LIMIT;

        #endregion

        #region Constructor

        /// <summary>
        /// Stores the inputs only. No search runs until BuildComputerList is called.
        /// </summary>
        public SearchComputerList(ADContainer container, string search, bool forceSearch, bool searchDescription)
            : base(container)
        {
            Search = search;
            ForceSearch = forceSearch;
            SearchDescription = searchDescription;
        }

        #endregion

        #region Overrides

        /// <summary>
        /// Reads and clamps the paging values after the base class has processed its own inputs. A
        /// key that is absent leaves the field at its default.
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
            if (Builder.RequestData.ContainsKey("start"))
            {
                // A missing or unparsable value falls back to 0, and any negative value is forced
                // to 0. For example, start=-5 becomes 0.
                Start = Builder.RequestData.GetInt32("start", PAGINATION_DEFAULT_START);
                if (Start <= 0) { Start = 0; }
            }
            if (Builder.RequestData.ContainsKey("limit"))
            {
                // Clamped in three steps. A negative value such as -3 resets to the default 30. A
                // value from 0 to 9, such as 5, rises to 10. A value above the maximum, such as
                // 500, drops to 150.
                Limit = Builder.RequestData.GetInt32("limit", PAGINATION_DEFAULT_LIMIT);
                if (Limit < 0) { Limit = PAGINATION_DEFAULT_LIMIT; }
                else if (Limit < PAGINATION_MIN_LIMIT) { Limit = PAGINATION_MIN_LIMIT; }
                else if (Limit > PAGINATION_MAX_LIMIT) { Limit = PAGINATION_MAX_LIMIT; }
            }
        }

        /// <summary>
        /// Gives the base class an empty string rather than null when no term was supplied.
        /// </summary>
        protected override string GetSearchString()
        {
            return Search ?? "";
        }

        /// <summary>
        /// Builds the whole search page. It runs the query when a term exists, then writes the
        /// control buttons, the refine form, the results table or an empty overlay, and finally
        /// pagination. A directory error replaces all of this with an error overlay.
        /// </summary>
        protected override void BuildComputerList()
        {
            // Union of permissions across the visible result containers. It stays 0 when nothing
            // is searched or found, so the control buttons are built with no permissions.
            ContainerPermission searchContainerPermissions = 0;
            int computerCount = 0;
            // HTML-encoded term reused in the hidden scid input and in the pagination URL. It
            // stays empty when there is no search.
            string encSearchTerm = "";
            // Count of every match across all pages, reported by the search. It is used only to
            // decide whether pagination is needed.
            int totalCount = 0;

            // The single page of computers returned, before grouping by container.
            IReadOnlyList<DomainComputer> softResults = null;
            IReadOnlyDictionary<string, ComputerSearchResultList> searchResults = null;

            // Number of containers whose computers can be selected. The select-all row appears
            // only when this exceeds 1.
            int searchResultContainerCount = 0;
            if (!string.IsNullOrWhiteSpace(Search))
            {
                encSearchTerm = Search.HTMLEncode(false);

                // Log this search into the history
                HistoryLog.Search(Builder.Session.UserID, Search);

                // Base directory query settings. The code then sets the entry point on this object
                // so the search is limited to the chosen container.
                var queryConfig = ActiveDirectory.DomainComputerQueryConfig(true);

                try
                {
                    if (Container != null)
                    {
                        // Scopes the query to the selected container's distinguished name.
                        queryConfig.EntryPoint = Container.DistinguishedName;
                    }
                    else
                    {
                        // Set explicitly to null rather than left as DomainComputerQueryConfig
                        // returned it.
                        queryConfig.EntryPoint = null;
                    }
                    // Sorting by computer name, with Start and Limit applied here on the directory
                    // side, means each request fetches only one page. Grouping by container
                    // happens afterwards and covers only that page.
                    var searchResult = DomainComputer.SearchForComputers(
                        new ComputerSearchConfig()
                        {
                            SearchTerm = Search,
                            IncludeDescriptionInSearch = SearchDescription,
                            IncludeLAPSStatusInResults = true,
                            Start = Start,
                            Limit = Limit,
                            Sort = ComputerSearchSortColumn.ByComputerName
                        },
                        queryConfig
                    );
                    softResults = searchResult.Computers;
                    totalCount = searchResult.TotalComputerCount;

                }
                catch (DomainException domainEx)
                {
                    // Any DomainException ends the build early. It is logged, an error overlay is
                    // rendered, and the method returns before any buttons, form or table are
                    // written.
                    Log.WriteException("DomainException getting computer objects for container.", domainEx);

                    using (ScreenOverlay overlay = ScreenOverlay.Error(Builder.HTMLContent))
                    {
                        overlay.Initialise();
                        using (HeaderText header = new HeaderText(Builder.HTMLContent, 2))
                        {
                            header.Append(Builder.GetLanguageString("computerContainerList_ActiveDirectoryError"));
                        }
                        using (Paragraph paragraph = new Paragraph(Builder.HTMLContent))
                        {
                            // Only this specific HResult on the inner exception shows the
                            // incorrect-username-or-password text. Every other failure shows the
                            // generic message with the exception text appended.
                            if (domainEx.InnerException != null && domainEx.InnerException.HResult == -2147023570) // 0x8007052E
                            {
                                paragraph.Append(Builder.GetLanguageString("computerContainerList_IncorrectUsernamePassword"));
                            }
                            else
                            {
                                paragraph.Append(Builder.GetLanguageString("computerContainerList_ErrorOccurred") + ": " + domainEx.Message + ".");
                            }

                        }
                    }
                    // Returning here skips AddControlButtons and the table entirely, so the
                    // overlay is the only output.
                    return;
                }

                // Regroups the page by container and removes containers the user lacks rights to.
                // The result can therefore be empty even when the search returned computers.
                searchResults = collateSearchResultsByContainer(softResults);
                if (searchResults.Count > 0)
                {
                    // Admin accounts get a fixed permission set for the buttons, and every
                    // collated container counts as selectable, because the permission lookup is
                    // skipped for them during collation.
                    if ((UserObject.Settings & UserObjectSettings.AdminAccount) == UserObjectSettings.AdminAccount)
                    {
                        searchContainerPermissions = (ContainerPermission.View | ContainerPermission.ViewPasswordHistory | ContainerPermission.ViewRetrieveEvent | ContainerPermission.ViewLogs | ContainerPermission.ViewBitLocker | ContainerPermission.ViewLAPS | ContainerPermission.ViewAllLAPS | ContainerPermission.RetrieveLAPS | ContainerPermission.OSRetrieval | ContainerPermission.SharedRetrieval | ContainerPermission.RetrieveBitLocker);
                        searchResultContainerCount = searchResults.Count;
                    }
                    else
                    {
                        // Non-admins get the OR of each container's permissions. A container
                        // counts as selectable only if it grants View or any Deployment bit,
                        // matching the rule that disables row checkboxes further down.
                        foreach (var searchRes in searchResults)
                        {
                            if (searchRes.Value.Container != null)
                            {
                                searchContainerPermissions |= searchRes.Value.Container.Permissions;
                                if ((searchRes.Value.Container.Permissions & ContainerPermission.View) == ContainerPermission.View || (searchRes.Value.Container.Permissions & ContainerPermission.Deployment) != 0)
                                {
                                    searchResultContainerCount++;
                                }
                            }
                        }
                    }
                }
            }

            // Runs for both the searched and the empty case. With no search, the permissions are
            // still 0.
            AddControlButtons(true, true, searchContainerPermissions);

            // Collapsible wrapper for the refine form. It is expanded by the show class only when
            // there is no search term, so an empty page opens the form.
            using (DivDeferred searchHide = new DivDeferred(Builder.HTMLContent, new ComponentAttributes("search-expand", null, "collapse")))
            {
                if (string.IsNullOrWhiteSpace(Search))
                {
                    searchHide.Attributes.AddClass("show");
                }
                searchHide.Initialise();

                // Hidden input that carries the encoded term for client-side use. It is empty when
                // nothing was searched.
                using (new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("scid", null))
                {
                    Value = encSearchTerm
                })
                { }

                if (SearchDescription)
                {
                    // Present only when description search is on. Its absence is what signals that
                    // the flag is off.
                    using (new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("scdesc", null))
                    {
                        Value = "1"
                    })
                    { }
                }

                // The refine form is pre-filled with the current term, the description flag and,
                // when scoped, the container ID, so the user can adjust the same query.
                using (SearchRefineForm refineForm = new SearchRefineForm(Builder))
                {
                    refineForm.SearchTerm = Search;
                    refineForm.SearchDescription = SearchDescription;
                    if (Container != null)
                    {
                        refineForm.LimitToContainer = Container.ContainerID;
                    }
                }
            }


            using (Table table = new Table(Builder.HTMLContent, "computer-list computer-search"))
            {
                table.Responsive = true;
                table.IncludeOverlay = true;

                // Select-all across result sections. The row is skipped for a single container,
                // because that section's own checkbox already covers it.
                if (searchResultContainerCount > 1)
                {
                    using (Row selectAllRow = table.AddRow())
                    {
                        using (Cell cell = selectAllRow.InitialiseCell())
                        {
                            // Seven columns match the widest row: checkbox, warning icon, name,
                            // password, expiry, description and alert.
                            cell.Attributes.AddCustomAttribute("colspan", "7");
                            cell.Initialise();
                            using (Div div = new Div(Builder.HTMLContent, "form-check m-0 ml-3 mt-2 text-left"))
                            {
                                div.Append("<input class=\"form-check-input select-all\" id=\"search-results-select-all\" type=\"checkbox\"><label class=\"form-check-label\" for=\"search-results-select-all\">" + Builder.GetLanguageString("label_SelectAllResults") + "</label>");
                            }
                        }
                    }
                }

                if (searchResults != null && searchResults.Count > 0)
                {
                    foreach (var searchResultsFromCont in searchResults)
                    {
                        if (searchResultsFromCont.Value.Container != null)
                        {
                            // Adds the info/warning icon column for this section. It is shown to
                            // admin accounts or when the container grants ViewBitLocker, and it
                            // decides both the extra header cell and the per-row icon cell.
                            bool searchShowWarning = (UserObject.Settings & UserObjectSettings.AdminAccount) == UserObjectSettings.AdminAccount || (searchResultsFromCont.Value.Container.Permissions & ContainerPermission.ViewBitLocker) == ContainerPermission.ViewBitLocker;
                            // Each container gets its own table body, so its header, subheader and
                            // rows group together.
                            table.StartNewBody();
                            using (Row headerRow = table.AddRow(attributes: "table-section h5"))
                            {
                                using (Cell headerCell = headerRow.InitialiseCell("text-left"))
                                {
                                    headerCell.Attributes.AddCustomAttribute("colspan", "7");
                                    headerCell.Initialise();

                                    // With ForceSearch the path is plain text. Otherwise it links
                                    // to the container's page through the ContainerID filled in
                                    // during collation.
                                    if (ForceSearch)
                                    {
                                        headerCell.Append(searchResultsFromCont.Value.Container.Path.HTMLEncode(false));
                                    }
                                    else
                                    {
                                        using (Anchor detailA = new Anchor(Builder.HTMLContent))
                                        {
                                            detailA.HREF = "index.html?c=" + searchResultsFromCont.Value.Container.ContainerID.ToString();
                                            detailA.Title = searchResultsFromCont.Value.Container.DisplayName;
                                            detailA.Icon = LineAwesomeIcon.FolderUsers;
                                            detailA.Append(searchResultsFromCont.Value.Container.Path.HTMLEncode(false));
                                        }
                                    }
                                }
                            }

                            using (Row headerRow = table.AddRow(attributes: "subheader"))
                            {
                                // Per-section select checkbox, followed by column headers that
                                // mirror the cells each row writes below.
                                headerRow.AddCell("<input type=\"checkbox\" class=\"select-section\" title=\"" + Builder.GetLanguageString("label_SelectAllComputersInContainer") + "\" />");
                                if (searchShowWarning)
                                {
                                    headerRow.AddIconCell(LineAwesomeIcon.ShieldVirusSolid, BootstrapColour.Danger, Builder.GetLanguageString("computerInfo_Title"), true);
                                }
                                headerRow.AddCell(Builder.GetLanguageString("label_ComputerName"), attributes: "chn-col");
                                headerRow.AddCell(Builder.GetLanguageString("page_Home_Password"), attributes: "pwd-col");
                                headerRow.AddCell(Builder.GetLanguageString("page_Home_Expiry"), attributes: "pwd-exp-col");
                                headerRow.AddCell(Builder.GetLanguageString("label_Description"), attributes: "cde-col");
                                headerRow.AddIconCellHeader();
                            }


                            foreach (var currentComp in searchResultsFromCont.Value)
                            {
                                // A fresh cache entry per computer, tied to the current user. It
                                // carries hostname, container GUID and computer GUID, with a mode
                                // saying that both GUIDs identify the computer.
                                ComputerPostInfo compInfo = ComputerPostInfoCache.New(Builder.Session.UserID);
                                compInfo.Hostname = currentComp.Name;
                                // The dictionary key is the container GUID used for grouping, not
                                // the numeric ContainerID.
                                compInfo.ContainerIdentifier = searchResultsFromCont.Key;
                                compInfo.ComputerGUID = currentComp.GUID;
                                compInfo.Mode = ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;

                                using (Row row = table.AddRow())
                                {
                                    // These data attributes expose the same identifiers as the
                                    // cache entry, for client-side actions on the row.
                                    row.Attributes.AddCustomAttribute("data-container", compInfo.ContainerIdentifier);
                                    row.Attributes.AddCustomAttribute("data-computer", compInfo.ComputerGUID);
                                    row.Attributes.AddCustomAttribute("data-hostname", compInfo.Hostname.HTMLEncode(false));
                                    row.Attributes.AddCustomAttribute("data-mode", ((int)compInfo.Mode).ToString());

                                    ComponentAttributes inputAttr = new ComponentAttributes("computer-select");
                                    inputAttr.AddCustomAttribute("title", Builder.GetLanguageString("label_SelectThisComputer"));

                                    // The checkbox is disabled for non-admins when the container
                                    // grants neither View nor any Deployment bit. This is the same
                                    // test used to count selectable containers.
                                    if ((UserObject.Settings & UserObjectSettings.AdminAccount) != UserObjectSettings.AdminAccount && (searchResultsFromCont.Value.Container.Permissions & ContainerPermission.View) != ContainerPermission.View && (searchResultsFromCont.Value.Container.Permissions & ContainerPermission.Deployment) == 0)
                                    {
                                        inputAttr.Disable();
                                    }

                                    row.AddCheckbox(currentComp.GUID, inputAttr);

                                    // Encoded once and reused for the icon title, the link text
                                    // and the plain-text fallback.
                                    string encComputerName = currentComp.Name.HTMLEncode(false);
                                    if (searchShowWarning)
                                    {
                                        using (Cell mainIconCell = row.InitialiseCell("cell-icon"))
                                        {
                                            mainIconCell.Initialise();
                                            // Info link identified by container and computer GUID.
                                            // Its title fills the computer name into the localized
                                            // show-info format.
                                            using (Anchor rA = new Anchor(Builder.HTMLContent, "#", "acompinfo"))
                                            {
                                                rA.Attributes.AddCustomAttribute("data-container", searchResultsFromCont.Key);
                                                rA.Attributes.AddCustomAttribute("data-computer", currentComp.GUID);
                                                rA.HREF = "#";
                                                rA.Title = string.Format(Builder.GetLanguageString("label_ShowInfoFor"), encComputerName);
                                                rA.Append(LineAwesome.ToItalic(LineAwesomeIcon.ShieldVirus, BootstrapColour.Warning));
                                            }
                                        }
                                    }

                                    using (Cell cell = row.InitialiseCell("chn-col"))
                                    {
                                        cell.Initialise();
                                        // Without admin rights or any of the ListLAPS or AllLaps
                                        // bits, the name is plain text. Otherwise it becomes a
                                        // ComputerAnchor carrying the cached identifiers.
                                        if ((UserObject.Settings & UserObjectSettings.AdminAccount) != UserObjectSettings.AdminAccount && (searchResultsFromCont.Value.Container.Permissions & (ContainerPermission.ListLAPS | ContainerPermission.AllLaps)) == 0)
                                        {
                                            cell.Append(encComputerName);
                                        }
                                        else
                                        {
                                            using (ComputerAnchor rA = new ComputerAnchor(Builder.HTMLContent))
                                            {

                                                rA.Hostname = compInfo.Hostname;
                                                rA.ComputerGUID = compInfo.ComputerGUID;
                                                rA.ContainerIdentifier = compInfo.ContainerIdentifier;
                                                rA.Mode = compInfo.Mode;
                                                rA.Title = string.Format(Builder.GetLanguageString("label_ShowPasswordFor"), encComputerName);
                                                rA.Append(encComputerName);
                                            }
                                        }
                                    }
                                    // Password and expiry cells start as non-breaking spaces, so
                                    // the columns keep their layout before any values are shown.
                                    row.AddCell("&nbsp;", attributes: "pwd-col");
                                    row.AddCell("&nbsp;", attributes: "pwd-exp-col");
                                    row.AddCell(currentComp.Description.HTMLEncode(false), attributes: "cde-col");
                                    // Counts rendered rows.
                                    computerCount++;

                                    using (Cell alert = row.InitialiseCell("comp-alert-cell text-right text-danger"))
                                    {
                                        alert.Initialise();
                                        // A password that is not set takes priority over an
                                        // expired one. For example, a computer with no password
                                        // that is also flagged expired shows only the not-set
                                        // icon.
                                        if (!currentComp.PasswordSet)
                                        {
                                            using (new HelpTopicIcon(Builder.HTMLContent, "notset", Builder.GetLanguageString("computerContainerList_PasswordNotSet"), LineAwesomeIcon.ExclamationTriangleSolid)
                                            {
                                                LargeIcon = true
                                            })
                                            { }
                                        }
                                        else if (currentComp.PasswordExpired)
                                        {
                                            using (new HelpTopicIcon(Builder.HTMLContent, "expired", Builder.GetLanguageString("computerContainerList_PasswordExpired"), LineAwesomeIcon.HourglassEmpty)
                                            {
                                                LargeIcon = true
                                            })
                                            { }
                                        }
                                        else
                                        {
                                            // Keeps the cell non-empty when there is nothing to
                                            // alert on.
                                            alert.Append("&nbsp;");
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Used for no search term, an empty result, or when every container was
                    // filtered out. It shows four blank seven-column rows under a no-computers
                    // overlay.
                    table.DisplayOverlay = true;
                    table.AddEmptyRows(4, 7);

                    using (new Div(table.OverlayBuilder, "text-center"))
                    {
                        using (HeaderText header = new HeaderText(table.OverlayBuilder, 2))
                        {
                            header.Append(Builder.GetLanguageString("computerContainerList_NoComputersFound"));
                        }
                        using (Paragraph paragraph = new Paragraph(table.OverlayBuilder))
                        {
                            paragraph.Append(Builder.GetLanguageString("computerContainerList_ClickBrowseToNavigate"));
                        }
                    }
                }

            }
            // Pagination needs at least one raw result on this page and more matches than fit in
            // one page. For example, 75 total with a limit of 30 shows links, while 20 total does
            // not. The check uses the raw count before filtering, so the links can appear even if
            // every container was removed.
            if (softResults != null && softResults.Count > 0)
            {
                if (totalCount > Limit)
                {
                    using (Pagination paginator = new Pagination(Builder.HTMLContent, Start, Limit, totalCount))
                    {
                        paginator.Align = Alignment.Center;
                        paginator.DefaultStart = 0;
                        // Page links carry only the encoded term. Description and container scope
                        // are not included in this URL.
                        paginator.PageURL = "/index.html?s=" + encSearchTerm;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a flat page of computers into a dictionary keyed by container GUID. Each entry's
        /// container object gets its numeric ID, display name and, for non-admins, the user's
        /// permissions. Containers the user cannot see are removed. Null or empty input returns an
        /// empty dictionary.
        /// </summary>
        private IReadOnlyDictionary<string, ComputerSearchResultList> collateSearchResultsByContainer(IReadOnlyList<DomainComputer> results)
        {
            if (results == null || results.Count == 0)
            {
                return new Dictionary<string, ComputerSearchResultList>();
            }

            // Groups on each computer's container GUID. For example, five computers spread over
            // two OUs give two entries, holding their computers in the order the sorted search
            // returned them.
            var array = results.GroupBy(x => x.Container.GUID, x => x).ToDictionary(x => x.Key, x => new ComputerSearchResultList(x.ToList()));
            // Keys are copied to an array first, because entries are removed inside the loop.
            // Removing while enumerating the live Keys collection would throw an
            // InvalidOperationException.
            foreach (var key in array.Keys.ToArray())
            {
                if ((UserObject.Settings & UserObjectSettings.AdminAccount) == UserObjectSettings.AdminAccount)
                {
                    long containerId = 0;
                    string containerDisplayName = null;
                    // Admins only get ID and name filled in. Permissions are left as the container
                    // object already held them, since admin checks elsewhere bypass them.
                    ADContainer.GetContainerIDAndNameFromGUID(key, out containerId, out containerDisplayName);
                    array[key].Container.ContainerID = containerId;
                    array[key].Container.DisplayName = containerDisplayName;
                }
                else
                {
                    long containerId = 0;
                    ContainerPermission containerPermission = 0;
                    string containerDisplayName = null;
                    UserContainer.GetUserPermissionsAndIDByContainerGuid(Builder.Session.UserID, key, out containerPermission, out containerId, out containerDisplayName);
                    // An entry is kept only if the lookup found a container ID above zero and at
                    // least one of the listed view, list or retrieve permissions. Otherwise its
                    // computers are dropped from the results.
                    if (containerId > 0 && (containerPermission & (ContainerPermission.View | ContainerPermission.ViewPasswordHistory | ContainerPermission.ViewRetrieveHistory | ContainerPermission.ViewRetrieveEvent | ContainerPermission.ViewLogs | ContainerPermission.ViewBitLocker | ContainerPermission.ViewLAPS | ContainerPermission.ListLAPS | ContainerPermission.RetrieveLAPS | ContainerPermission.AllLaps | ContainerPermission.RetrieveBitLocker | ContainerPermission.BitLockerRecoveryKeys)) != 0)
                    {
                        array[key].Container.ContainerID = containerId;
                        array[key].Container.Permissions = containerPermission;
                        array[key].Container.DisplayName = containerDisplayName;
                    }
                    else
                    {
                        array.Remove(key);
                    }
                }
            }

            return array;
        }

        #endregion
    }

    /// <summary>
    /// Lists Entra devices that match a search term for one tenant, in a single-section table with
    /// a checkbox and a name link per device.
    /// </summary>
    [Obsolete("Not currently in use.")]
    internal class SearchEntraList : ContainerComputerListBase
    {
        #region Properties

        string Search;
        /// <summary>
        /// A value of -1 means no tenant, and BuildComputerList then renders nothing.
        /// </summary>
        long Tenant = -1;

        #endregion

        #region Constructor

        /// <summary>
        /// Passes no container to the base class, because Entra devices are not grouped by
        /// directory container.
        /// </summary>
        public SearchEntraList(string search, long tenant) : base(null)
        {
            Search = search;
            Tenant = tenant;
        }

        #endregion

        #region Overrides

        public override void ProcessPreAuthInputs()
        {
            base.ProcessPreAuthInputs();
        }

        /// <summary>
        /// Finds devices through the tenant's device connector and writes one row per device. There
        /// are no container sections, select-all row or pagination.
        /// </summary>
        protected override void BuildComputerList()
        {
            // A negative tenant returns before any connector lookup, so no table is written.
            if (Tenant < 0) return;

            var devicesConnector = EntraConnector.GetConnector<EntraDevicesConnector>(Tenant) as EntraDevicesConnector;

            List<EntraDeviceItem> devices = devicesConnector.SearchDevice(Search);

            using (Table table = new Table(Builder.HTMLContent, "computer-list computer-search"))
            {
                table.Responsive = true;
                table.IncludeOverlay = true;

                using (Row headerRow = table.AddRow(attributes: "subheader"))
                {
                    headerRow.AddCell("<input type=\"checkbox\" class=\"select-section\" title=\"" + Builder.GetLanguageString("label_SelectAllComputersInContainer") + "\" />");
                    headerRow.AddCell(Builder.GetLanguageString("label_ComputerName"), attributes: "chn-col");
                    headerRow.AddIconCellHeader();
                }

                foreach (var rDev in devices)
                {
                    ComputerPostInfo compInfo = ComputerPostInfoCache.New(Builder.Session.UserID);
                    compInfo.Hostname = rDev.DisplayName;
                    // Devices have no container, so the identifier is empty. The mode combines the
                    // separate container-GUID and computer-GUID flags.
                    compInfo.ContainerIdentifier = "";
                    compInfo.ComputerGUID = rDev.ID;
                    compInfo.Mode = ComputerPostInfo.RequestFlags.ContainerGUID | ComputerPostInfo.RequestFlags.ComputerGUID;
                    // When the global setting is on and the device has a non-blank DeviceId, that
                    // value replaces the object ID as the computer identifier used by the row and
                    // the anchor.
                    if (GlobalEntraSettings.UseDeviceIdForLocalCreds && !string.IsNullOrWhiteSpace(rDev.DeviceId))
                    {
                        compInfo.ComputerGUID = rDev.DeviceId;
                    }

                    using (Row row = table.AddRow())
                    {
                        row.Attributes.AddCustomAttribute("data-computer", compInfo.ComputerGUID);
                        row.Attributes.AddCustomAttribute("data-hostname", compInfo.Hostname.HTMLEncode(false));
                        row.Attributes.AddCustomAttribute("data-mode", ((int)compInfo.Mode).ToString());

                        ComponentAttributes inputAttr = new ComponentAttributes("computer-select");
                        inputAttr.AddCustomAttribute("title", Builder.GetLanguageString("label_SelectThisComputer"));

                        row.AddCheckbox(rDev.DeviceId, inputAttr);

                        string encComputerName = rDev.DisplayName.HTMLEncode(false);

                        using (Cell cell = row.InitialiseCell("chn-col"))
                        {
                            cell.Initialise();
                            using (ComputerAnchor rA = new ComputerAnchor(Builder.HTMLContent))
                            {

                                rA.Hostname = compInfo.Hostname;
                                rA.ComputerGUID = compInfo.ComputerGUID;
                                rA.ContainerIdentifier = compInfo.ContainerIdentifier;
                                rA.Mode = compInfo.Mode;
                                rA.Title = string.Format(Builder.GetLanguageString("label_ShowPasswordFor"), encComputerName);
                                rA.Append(encComputerName);
                            }
                        }
                        // Fills the column under the icon header added by AddIconCellHeader.
                        row.AddCell("&nbsp;");
                    }
                }

            }
        }

        #endregion
    }
}
