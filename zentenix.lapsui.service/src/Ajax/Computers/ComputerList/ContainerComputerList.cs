/*
 * Renders one page of the computers in a single selected container as an HTML table, or an overlay
 * message when there is nothing to list. ProcessPreAuthInputs runs first and clamps the start and
 * limit request values into Start and Limit. BuildComputerList uses those two fields for the
 * directory query and for the pagination control. It reads the user's settings and the container
 * permission bits to decide which buttons, columns and links to render. It then queries containers
 * of type Org and writes one row per computer, each backed by a fresh ComputerPostInfo entry for
 * the session user.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;

using zentenix.activedirectory;
using zentenix.activedirectory.Computers;
using zentenix.activedirectory.Containers;

using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.UserSettings;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;

using zentenix.log;

using zentenix.system;
using zentenix.system.ExtensionMethods;


namespace zentenix.lapsui.service.Ajax.Computers.ComputerList
{
	/// <summary>
	/// Extends ContainerComputerListBase with request paging and the row layout. Container,
	/// UserObject, UserPermission, Builder and ShowNotificationsButton, used here, come from the
	/// base class.
	/// </summary>
	class ContainerComputerList : ContainerComputerListBase
	{
        #region Constants
        /// <summary>
        /// Start falls back to 0 and the page size to 30. ProcessPreAuthInputs clamps any requested
        /// page size into the range 1 to 150.
        /// </summary>
        const int PAGINATION_DEFAULT_START = 0;
        const int PAGINATION_DEFAULT_LIMIT = 30;
        const int PAGINATION_MIN_LIMIT = 1;
        const int PAGINATION_MAX_LIMIT = 150;
        #endregion

        #region Members
        /// <summary>
        /// Zero-based offset and page size. They keep these defaults when the request omits the
        /// keys, and BuildComputerList passes them unchanged to the directory query and to
        /// Pagination.
        /// </summary>
        int Start = PAGINATION_DEFAULT_START;
        int Limit = PAGINATION_DEFAULT_LIMIT;

        bool showPermissionDenied = false;
        #endregion

        #region Constructor
        public ContainerComputerList(ADContainer container) : base(container)
		{
		}
        #endregion

        #region Pre Auth
        /// <summary>
        /// Pre: Collect computer list pagination options
        /// </summary>
        public override void ProcessPreAuthInputs()
        {
            // A value is only replaced when its key is present, so a request without start keeps
            // 0.
            if (Builder.RequestData.ContainsKey("start"))
            {
                Start = Builder.RequestData.GetInt32("start", PAGINATION_DEFAULT_START);
                // Negative offsets are pulled up to zero, so start=-10 becomes Start 0.
                if (Start <= 0)
                {
                    Start = 0;
                }
            }

            if (Builder.RequestData.ContainsKey("limit"))
            {
                Limit = Builder.RequestData.GetInt32("limit", PAGINATION_DEFAULT_LIMIT);
                // A negative limit resets to the default, zero rises to the minimum, and anything
                // above the maximum is cut down. For example, -5 gives 30, 0 gives 1, 500 gives
                // 150 and 45 stays 45.
                if (Limit < 0)
                {
                    Limit = PAGINATION_DEFAULT_LIMIT;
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
        }
        #endregion

        #region HTML
        /// <summary>
        /// Builds the computer list HTML table for the selected container.
        /// </summary>
        protected override void BuildComputerList()
        {
            // With no container, a red card reporting that no containers are accessible is written
            // in place of the table, and the method stops.
            if (Container == null)
            {
                using (var card = new Card(Builder.HTMLContent))
                {
                    card.SetColour(BootstrapColour.Danger, BootstrapColour.White);
                    card.Title = Builder.GetLanguageString("label_PermissionDenied");
                    card.Append(Builder.GetLanguageString("containerComputerList_NoContainersWithAccess"));
                }
                return;
            }

            #region Add / Send Notifications Button
            // The notifications button is switched on only when all four nested checks pass.
            // E-mail must be enabled in configuration, the user must have an e-mail address, and
            // the user must hold the Alert bit on this container. Finally, either the history
            // requirement must be off or the user must have the ViewPasswordHistory setting. The
            // flag is set before AddControlButtons runs below.
            if (zentenix.lapsui.configuration.Email.EmailIsEnabled())
            {
                if (string.IsNullOrWhiteSpace(UserObject.Email) == false)
                {
                    if ((UserPermission & ContainerPermission.Alert) > 0)
                    {
                        if ((zentenix.lapsui.configuration.Security.ViewHistoryRequiredForNotifications == false) ||
                            ((UserObject.Settings & User.UserSetting.ViewPasswordHistory) > 0))
                        {
                            ShowNotificationsButton = true;
                        }
                    }
                }
            }
            #endregion

            // The query fills total with the full match count, not just this page. That count
            // decides at the end whether pagination is drawn.
            int visibleComputers = 0;
            int total = 0;
            IReadOnlyList<DomainComputer> computers = null;

            AddControlButtons(true, false, UserPermission);

            // Emits a hidden input built with the ccid attribute value, holding the container's
            // numeric ContainerID.
            using (Input containerId = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("ccid")))
            {
                containerId.Value = Container.ContainerID.ToString();
            }
            Breadcrumbs();

            // Description / Info button
            #region Description / Inof
            bool descInfoPermission = (UserObject.Settings.HasFlag(User.UserSetting.Super)) ||
                                     (UserObject.Settings.HasFlag(User.UserSetting.PermittedSelectionsOnly)) ||
                                     (UserObject.Settings.HasFlag(User.UserSetting.ShowAllComputersInContainer)) ||
                                     (UserPermission & ContainerPermission.Alert) != 0;
            // PermittedSelectionsOnly grants deep links even without a read permission on this
            // container. Without either, names render as plain text.
            bool viewPermission = (UserObject.Settings.HasFlag(User.UserSetting.PermittedSelectionsOnly) == true) || (UserPermission & ContainerPermission.Read) != 0;
            #endregion

            // The table's data-mode is the integer value of InjectionMode.Container, while each
            // row later carries its own data-mode taken from its request flags.
            using (Table computerList = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, "computer-list")))
            {
                computerList.Responsive = computerList.IncludeOverlay = true;
                computerList.Attributes.AddCustomAttribute("data-mode", ((int)InjectionMode.Container).ToString());

                using (Row headerRow = computerList.AddHeader())
                {
                    headerRow.AddSelectAllCheckbox(Builder.GetLanguageString("label_SelectAllComputersInContainer"));

                    // The info column header is added under the same descInfoPermission test used
                    // for the row cells, so header and rows keep the same cell count.
                    // descInfoPermission is true for Super, PermittedSelectionsOnly or
                    // ShowAllComputersInContainer users, or when the container grants Alert.
                    if (descInfoPermission)
                    {
                        headerRow.AddIconCellHeader("<span class=\"la la-info\">");
                    }

                    headerRow.AddCell(Builder.GetLanguageString("label_ComputerName"), new ComponentAttributes(null, null, "chn-col"));
                    headerRow.AddCell(Builder.GetLanguageString("page_Home_Password"), new ComponentAttributes(null, null, "pwd-col"));
                    headerRow.AddCell(Builder.GetLanguageString("page_Home_Expiry"), new ComponentAttributes(null, null, "pwd-exp-col"));
                    headerRow.AddCell(Builder.GetLanguageString("label_Description"), new ComponentAttributes(null, null, "cde-col"));
                    headerRow.AddIconCellHeader("&nbsp;");
                }

                // When set, this path draws only the header and a permission-denied overlay. It
                // returns before any directory query, so no rows or pagination are written.
                if (showPermissionDenied)
                {
                    computerList.DisplayOverlay = true;
                    computerList.AddEmptyRows(5, 4);
                    using (Div divOuter = new Div(computerList.OverlayBuilder, new ComponentAttributes(null, null, "text-center text-danger")))
                    {
                        using (HeaderText header = new HeaderText(computerList.OverlayBuilder, 2))
                        {
                            header.Append(Builder.GetLanguageString("label_PermissionDenied"));
                        }
                        using (Paragraph para = new Paragraph(computerList.OverlayBuilder))
                        {
                            para.Append(Builder.GetLanguageString("containerComputerList_PermissionDenied"));
                        }
                    }
                    return;
                }

                // Select computers
                if (Container.ContainerType == ADContainer.ContainerTypeValue.Org) // Go to old query with the DistinguishedName
                {
                    // Only containers of type Org are queried. For any other type computers stays
                    // null, and the no-computers overlay below is shown.
                    DomainQueryConfig config = zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig();
                    try
                    {
                        // Start and Limit go straight to the query, which returns one page and
                        // reports the overall match count through total.
                        computers = DomainComputer.GetComputersForContainerByPath(Container.DistinguishedName, Start, Limit, config, out total);
                    }
                    catch (DomainException dEx)
                    {
                        // A directory failure is logged and turned into an error overlay. The
                        // method then returns, so no rows or pagination follow.
                        Log.WriteException("DomainException getting computer objects for container.", dEx);

                        computerList.DisplayOverlay = true;
                        computerList.AddEmptyRows(5, 4);

                        using (Div divOuter = new Div(computerList.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                        {
                            using (HeaderText header = new HeaderText(computerList.OverlayBuilder, 2))
                            {
                                header.Append(Builder.GetLanguageString("computerContainerList_ActiveDirectoryError"));
                            }
                            using (Paragraph para = new Paragraph(computerList.OverlayBuilder))
                            {
                                // The wrong-username-or-password text is chosen only when the
                                // inner exception carries the logon-failure HRESULT. Any other
                                // failure, including one with no inner exception, gets the generic
                                // error text.
                                bool paSet = false;
                                if (dEx.InnerException != null)
                                {
                                    const int ERROR_LOGON_FAILURE = unchecked((int)0x8007052E);
                                    if (dEx.InnerException.HResult == ERROR_LOGON_FAILURE)
                                    {
                                        para.Append(Builder.GetLanguageString("computerContainerList_IncorrectUsernamePassword"));
                                        paSet = true;
                                    }
                                }
                                if (paSet == false)
                                {
                                    para.Append(Builder.GetLanguageString("computerContainerList_ErrorOccurred"));
                                }
                            }
                        }

                        return;
                    }
                }

                // Display results
                if (computers == null || computers.Count == 0)
                {
                    // Reached for an empty page or a non-Org container. The overlay points the
                    // user to browsing instead of an empty table.
                    computerList.DisplayOverlay = true;
                    computerList.AddEmptyRows(5, 4);
                    using (Div divOuter = new Div(computerList.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                    {
                        using (HeaderText header = new HeaderText(computerList.OverlayBuilder, 2))
                        {
                            header.Append(Builder.GetLanguageString("computerContainerList_NoComputersFound"));
                        }
                        using (Paragraph para = new Paragraph(computerList.OverlayBuilder))
                        {
                            para.Append(Builder.GetLanguageString("computerContainerList_ClickBrowseToNavigate"));
                        }
                    }
                }
                else
                {
                    foreach (DomainComputer computer in computers)
                    {
                        // Each computer gets a new ComputerPostInfo entry for the session user.
                        // The same hostname, GUIDs and mode are later copied from it onto the name
                        // link.
                        ComputerPostInfo computerInfo = ComputerPostInfoCache.New(Builder.Session.UserID, null);
                        computerInfo.Hostname = computer.Name;
                        computerInfo.ContainerIdentifier = Container.GUID;
                        computerInfo.ComputerGUID = computer.GUID;
                        computerInfo.Mode = ComputerPostInfo.RequestFlags.ContainerGUID_ComputerGUID;

                        using (Row computerRow = computerList.AddRow())
                        {
                            // The row data attributes repeat the identifiers. The hostname is
                            // HTML-encoded because it goes inside an attribute value.
                            computerRow.Attributes.AddCustomAttribute("data-container", Container.GUID);
                            computerRow.Attributes.AddCustomAttribute("data-computer", computer.GUID);
                            computerRow.Attributes.AddCustomAttribute("data-hostname", computer.Name.HTMLEncode());
                            computerRow.Attributes.AddCustomAttribute("data-mode", ((int)computerInfo.Mode).ToString());

                            // Checkbox for permitted rows (always present)
                            string safeName = computer.Name.HTMLEncode();
                            // safeName is the HTML-encoded name. It is reused for this checkbox's
                            // title and aria-label, the info link title, and the plain or linked
                            // name text.
                            computerRow.AddCell($"<input type=\"checkbox\" class=\"computer-select\" title=\"{Builder.GetLanguageString("label_SelectThisComputer")}: {safeName}\" aria-label=\"{Builder.GetLanguageString("label_SelectThisComputer")}: {safeName}\" />");

                            // Info button (optional)
                            if (descInfoPermission)
                            {
                                // The info link points at # and carries the container and computer
                                // GUIDs. Its cell is added only when the header also has the info
                                // column.
                                using (Cell infoCell = computerRow.InitialiseCell(new ComponentAttributes(null, null, "cell-icon")))
                                {
                                    infoCell.Initialise();
                                    using (Anchor computerAnchor = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes(null, null, "acompinfo")))
                                    {
                                        computerAnchor.Attributes.AddCustomAttribute("data-container", Container.GUID);
                                        computerAnchor.Attributes.AddCustomAttribute("data-computer", computer.GUID);
                                        computerAnchor.HREF = "#";
                                        computerAnchor.Title = String.Format(Builder.GetLanguageString("label_ShowInfoFor"), safeName);
                                        computerAnchor.Append(LineAwesome.ToItalic(LineAwesomeIcon.Info, BootstrapColour.Secondary));
                                    }
                                }
                            }

                            // Name cell with deep link (optional)
                            using (Cell nameCell = computerRow.InitialiseCell(new ComponentAttributes(null, null, "chn-col")))
                            {
                                nameCell.Initialise();
                                if (viewPermission == false)
                                {
                                    nameCell.Append(safeName);
                                }
                                else
                                {
                                    using (ComputerAnchor computerAnchor = new ComputerAnchor(Builder.HTMLContent, null))
                                    {
                                        computerAnchor.Hostname = computerInfo.Hostname;
                                        computerAnchor.ComputerGUID = computerInfo.ComputerGUID;
                                        computerAnchor.ContainerIdentifier = computerInfo.ContainerIdentifier;
                                        computerAnchor.Mode = computerInfo.Mode;
                                        computerAnchor.Title = String.Format(Builder.GetLanguageString("label_ShowPasswordFor"), safeName);
                                        computerAnchor.Append(safeName);
                                    }
                                }
                            }

                            // Password column (no action button anymore)
                            computerRow.AddCell("&nbsp;", new ComponentAttributes(null, null, "pwd-col"));

                            // Expiry column
                            computerRow.AddCell("&nbsp;", new ComponentAttributes(null, null, "pwd-exp-col"));

                            // Description (display-only)
                            computerRow.AddCell(computer.Description.HTMLEncode(), new ComponentAttributes(null, null, "cde-col"));

                            visibleComputers++;

                            // Alert icons
                            using (Cell alertCell = computerRow.InitialiseCell(new ComponentAttributes(null, null, "comp-alert-cell text-right text-danger")))
                            {
                                alertCell.Initialise();

                                // A missing password is tested first, so a computer with no
                                // password shows only the warning icon even if it is also marked
                                // expired. A cell with neither condition gets a non-breaking
                                // space.
                                if (computer.PasswordSet == false)
                                {
                                    using (HelpTopicIcon passwordNotSet = new HelpTopicIcon(Builder.HTMLContent, "notset", Builder.GetLanguageString("computerContainerList_PasswordNotSet"), LineAwesomeIcon.ExclamationTriangle))
                                    {
                                        passwordNotSet.LargeIcon = true;
                                    }
                                }
                                else if (computer.PasswordExpired)
                                {
                                    using (HelpTopicIcon passwordExpired = new HelpTopicIcon(Builder.HTMLContent, "expired", Builder.GetLanguageString("computerContainerList_PasswordExpired"), LineAwesomeIcon.HourglassEnd))
                                    {
                                        passwordExpired.LargeIcon = true;
                                    }
                                }
                                else
                                {
                                    alertCell.Append("&nbsp;");
                                }
                            }
                        }
                    }
                }
            }

            // Pagination appears only when the full match count exceeds one page. With Limit 30, a
            // total of 75 draws page links, while a total of 30 does not.
            if (computers != null && computers.Count > 0 && total > Limit)
            {
                using (var pagination = new Pagination(Builder.HTMLContent, Start, Limit, total))
                {
                    pagination.Align = Alignment.Right;
                    pagination.DefaultStart = PAGINATION_DEFAULT_START;
                    // Page links return to the index page for this container ID. Pagination builds
                    // them from Start, Limit and total.
                    pagination.PageURL = "/index.html?c=" + Container.ContainerID.ToString();
                }
            }
        }
        #endregion
    }
}
