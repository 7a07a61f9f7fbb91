/*
 * Renders one page of the devices in an Entra group, fetched from Entra on each request rather
 * than from a cache. ProcessPreAuthInputs clamps the page size and turns a posted "next" key back
 * into a next-page URL through EntraUserPaginationRegister. BuildComputerList asks the group's
 * tenant connector for devices using the filter, limit and that URL, and writes one table row per
 * device. Any next-page URL Entra returns is registered under a new key, which the "next page"
 * link carries. Errors and empty results appear as an overlay on the table. The password and
 * expiry cells are written empty.
 */
namespace zentenix.lapsui.service.Ajax.Computers.ComputerList;

using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.entra;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.service.Utilities;
using zentenix.system.ExtensionMethods;
using zentenix.log;
using System;
using System.Collections.Generic;

/// <summary>
/// Entra group computer list that does not rely on computer cache
/// but retrieves devices directly from Entra on demand.
/// </summary>
internal class EntraGroupComputerListNotCached : ContainerComputerListBase
{
    #region Default fields
    private bool showPermissionDenied;
    /// <summary>
    /// Page size bounds. DEFAULT_LIMIT also decides whether the next-page link needs a limit
    /// parameter.
    /// </summary>
    private const int DEFAULT_LIMIT = 30;
    private const int MIN_LIMIT = 1;
    private const int MAX_LIMIT = 150;

    #endregion

    #region Construction

    /// <summary>
    /// The filter is the search text passed in by ComputerListController, or null when there is
    /// none. It goes straight to GetGroupDevices.
    /// </summary>
    public EntraGroupComputerListNotCached (ADContainer container, string? filter = null) : base (container)
    {
        _filter = filter;
    }

    #endregion
    #region Override methods
    /// <summary>
    /// _nextPageUrl selects the page for this request; null means the first page. _newNextPageUrl
    /// receives the following page's URL from GetGroupDevices and is blank or null on the last
    /// page.
    /// </summary>
    private string? _nextPageUrl;
    private string? _newNextPageUrl;
    private string? _filter;
    private int _limit = DEFAULT_LIMIT;

    public override void ProcessPreAuthInputs()
    {
        if (Builder.RequestData.ContainsKey("next") == true)
        {
            // The lookup uses the user ID together with the key. A key of 0 or less, or one that
            // resolves to blank text, leaves the first page selected.
            long nextKey = Builder.RequestData.GetInt64("next", -1, PostDataType.Post);
            if (nextKey > 0)
            {
                _nextPageUrl = EntraUserPaginationRegister.Get(UserObject.UserID, nextKey);
                if (string.IsNullOrWhiteSpace(_nextPageUrl))
                {
                    _nextPageUrl = null;
                }
            }
        }

        // Worked clamps: -5 becomes 30 (the default), 0 becomes 1 (MIN_LIMIT), 500 becomes 150
        // (MAX_LIMIT), and 50 is kept.
        _limit = Builder.RequestData.GetInt32("limit", DEFAULT_LIMIT, PostDataType.Post, true);
        if (_limit < 0)
        {
            _limit = DEFAULT_LIMIT;
        }
        else if (_limit < MIN_LIMIT)
        {
            _limit = MIN_LIMIT;
        }
        else if (_limit > MAX_LIMIT)
        {
            _limit = MAX_LIMIT;
        }
    }

    protected override void BuildComputerList()
    {

        // A null container means none survived authorization, so a danger card replaces the whole
        // list.
        if (Container == null)
        {
            using Card helloCard = new Card(Builder.HTMLContent);
            helloCard.SetColour(BootstrapColour.Danger, BootstrapColour.White);
            helloCard.Title = Builder.GetLanguageString("label_PermissionDenied", false);
            helloCard.Append(Builder.GetLanguageString("containerComputerList_NoContainersWithAccess", false));
            return;
        }

        // The notifications button needs email enabled, a user email address and the HistoryNotify
        // right. It also needs either the view-history requirement switched off or the user's
        // setup completed.
        if (Email.EmailIsEnabled() == true && string.IsNullOrWhiteSpace(UserObject.Email) == false)
        {
            if ((ContainerPermission.HistoryNotify & UserPermission) != 0)
            {
                if (Security.ViewHistoryRequiredForNotifications == false || (UserObject.Settings & User.UserSetting.SetupComplete) == User.UserSetting.SetupComplete)
                {
                    ShowNotificationsButton = true;
                }
            }
        }

        IReadOnlyList<EntraDeviceItem>? EntraDevices = null;

        AddControlButtons(true, false, UserPermission);

        // A hidden field carries the container ID alongside the table.
        using (Input eid = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes("ccid")))
        {
            eid.Value = Container.ContainerID.ToString();
        }

        Breadcrumbs();

        // Admins pass both checks regardless of flags. canViewHistory adds the info column and
        // canViewPassword turns each hostname into a ComputerAnchor; the header and every row
        // follow the same flags so the columns line up.
        bool canViewHistory = (UserObject.Settings & User.UserSetting.IsAdmin) == User.UserSetting.IsAdmin || (ContainerPermission.History & UserPermission) == ContainerPermission.History;
        bool canViewPassword = (UserObject.Settings & User.UserSetting.IsAdmin) == User.UserSetting.IsAdmin || (ContainerPermission.PasswordRead & UserPermission) != 0;

        using (Table t = new Table(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "computer-list" })))
        {
            t.Responsive = true;
            t.IncludeOverlay = true;
            // The table carries the numeric LoadEntra mode, the same value written on each row.
            t.Attributes.AddCustomAttribute("data-mode", ((int)ComputerPostInfo.RequestFlags.LoadEntra).ToString());

            using (Row th = t.AddHeader())
            {
                th.AddSelectAllCheckbox(Builder.GetLanguageString("label_SelectAllComputersInContainer", false));
                if (canViewHistory)
                {
                    th.AddIconCellHeader("<span class=\"la la-info\">");
                }
                th.AddCell(Builder.GetLanguageString("label_ComputerName", false), new ComponentAttributes(null, null, new string[] { "chn-col" }));
                th.AddCell(Builder.GetLanguageString("page_Home_Password", false), new ComponentAttributes(null, null, new string[] { "pwd-col" }));
                th.AddCell(Builder.GetLanguageString("page_Home_Expiry", false), new ComponentAttributes(null, null, new string[] { "pwd-exp-col" }));
                th.AddIconCellHeader("&nbsp;");
            }

            if (showPermissionDenied == true)
            {
                t.DisplayOverlay = true;
                t.AddEmptyRows(5, 4);
                using Div errDiv = new Div(t.OverlayBuilder, new ComponentAttributes(null, null, new string[] { "text-center text-danger" }));
                using (HeaderText ht = new HeaderText(t.OverlayBuilder, 2))
                {
                    ht.Append(Builder.GetLanguageString("label_PermissionDenied", false));
                }
                using (Paragraph p = new Paragraph(t.OverlayBuilder))
                {
                    p.Append(Builder.GetLanguageString("containerComputerList_PermissionDenied", false));
                }
                return;
            }
            else
            {

                if (Container.ContainerType == ADContainer.ContainerTypeValue.EntraGroup)
                {
                    try
                    {
                        // The connector is chosen by the group's tenant database ID. An ID of 0 or
                        // less is thrown into the catch below, so it shows the same error overlay
                        // as a failed query.
                        long groupTenantDbId = EntraGroup.GetGroupTenantDbId(Container.ContainerID);
                        if (groupTenantDbId <= 0)
                        {
                            throw new Exception("Group Tenant Not Found.");
                        }

                        EntraGroupsConnector? entraGroups = EntraConnector.GetConnector<EntraGroupsConnector>(groupTenantDbId) as EntraGroupsConnector;
                        // The Windows-only setting, the page size and the current page URL go to
                        // Entra; the out parameter receives the following page's URL.
                        EntraDevices = entraGroups!.GetGroupDevices(Container.GUID, _filter, GlobalEntraSettings.OnlyShowWindowsDevices, _limit, _nextPageUrl, out _newNextPageUrl);
                    }
                    catch (Exception e)
                    {
                        // The exception is logged and the table shows an error overlay with no
                        // rows. The return skips the pagination link.
                        Log.WriteException("Exception getting computer objects for Entra group.", e);
                        t.DisplayOverlay = true;
                        t.AddEmptyRows(5, 5);
                        using Div errDiv = new Div(t.OverlayBuilder, new ComponentAttributes(null, null, new string[] { "text-center" }));
                        using (HeaderText ht = new HeaderText(t.OverlayBuilder, 2))
                        {
                            ht.Append(Builder.GetLanguageString("computerContainerList_ActiveDirectoryError", false));
                        }
                        using (Paragraph p = new Paragraph(t.OverlayBuilder))
                        {

                            if (e.InnerException != null && e.InnerException.HResult == -2147023570) // ERROR_LOGON_FAILURE : the user name or password is incorrect
                            {
                                p.Append(Builder.GetLanguageString("computerContainerList_IncorrectUsernamePassword", false));
                            }
                            else
                            {
                                p.Append(Builder.GetLanguageString("computerContainerList_ErrorOccurred", false));
                            }
                        }
                        return;
                    }
                }

                // This branch is also reached when the container is not an EntraGroup, because
                // EntraDevices then stays null.
                if (EntraDevices == null || EntraDevices.Count == 0)
                {
                    t.DisplayOverlay = true;
                    t.AddEmptyRows(5, 5);
                    using Div errDiv = new Div(t.OverlayBuilder, new ComponentAttributes(null, null, new string[] { "text-center" }));
                    using (HeaderText ht = new HeaderText(t.OverlayBuilder, 2))
                    {
                        ht.Append(Builder.GetLanguageString("computerContainerList_NoComputersFound", false));
                    }
                    using (new Paragraph(t.OverlayBuilder))
                    {
                        errDiv.Append(Builder.GetLanguageString("computerContainerList_ClickBrowseToNavigate", false));
                    }
                }
                else
                {
                    foreach (EntraDeviceItem entraDevice in EntraDevices)
                    {
                        // Each device gets its own ComputerPostInfo for the session user, and its
                        // fields feed the row attributes, the info link and the anchor.
                        ComputerPostInfo cpi = ComputerPostInfoCache.New(this.Builder.Session.UserID, null);
                        cpi.Hostname = entraDevice.DisplayName;
                        cpi.ContainerIdentifier = Container.GUID;
                        cpi.ComputerGUID = entraDevice.ID;
                        cpi.TenantID = entraDevice.TenantId;
                        cpi.Mode = ComputerPostInfo.RequestFlags.LoadEntra;
                        // Make Entra devices load using a device ID
                        if (GlobalEntraSettings.UseDeviceIdForLocalCreds && string.IsNullOrWhiteSpace(entraDevice.DeviceId) == false)
                        {
                            // With the setting on and a device ID present, the device ID replaces
                            // the object ID. The row, info link and password anchor then all carry
                            // the device ID.
                            cpi.ComputerGUID = entraDevice.DeviceId;
                        }

                        using Row tr = t.AddRow();
                        tr.Attributes.AddCustomAttribute("data-container", cpi.ContainerIdentifier);
                        tr.Attributes.AddCustomAttribute("data-computer", cpi.ComputerGUID);
                        // The hostname is HTML-encoded before it goes into the attribute, as it is
                        // for the title and the visible text.
                        tr.Attributes.AddCustomAttribute("data-hostname", cpi.Hostname.HTMLEncode());
                        tr.Attributes.AddCustomAttribute("data-mode", ((int)cpi.Mode).ToString());

                        tr.AddCell("<input type=\"checkbox\" class=\"computer-select\" title=\"" + Builder.GetLanguageString("label_SelectThisComputer",
                            false) + "\" />");
                        if (canViewHistory)
                        {
                            // The info cell is written only when the header has the info column,
                            // which keeps cell counts equal.
                            using (Cell iconCell = tr.InitialiseCell(new ComponentAttributes(null, null, new string[] { "cell-icon" })))
                            {
                                iconCell.Initialise();
                                using Anchor ah = new Anchor(Builder.HTMLContent, "#", new ComponentAttributes(null, null, new string[] { "ecompinfo" }));
                                ah.Attributes.AddCustomAttribute("data-container", cpi.ContainerIdentifier);
                                ah.Attributes.AddCustomAttribute("data-computer", cpi.ComputerGUID);
                                ah.HREF = "#";
                                ah.Title = string.Format(Builder.GetLanguageString("label_ShowInfoFor", false), cpi.Hostname.HTMLEncode());
                                ah.Append(LineAwesome.ToItalic((LineAwesomeIcon.InfoCircleSolid), BootstrapColour.Primary));
                            }
                        }

                        using (Cell nameCell = tr.InitialiseCell(new ComponentAttributes(null, null, new string[] { "chn-col" })))
                        {
                            nameCell.Initialise();
                            if (canViewPassword == false)
                            {
                                nameCell.Append(entraDevice.DisplayName.HTMLEncode());
                            }
                            else
                            {
                                using ComputerAnchor ch = new ComputerAnchor(Builder.HTMLContent, null);
                                ch.Hostname = cpi.Hostname;
                                ch.ComputerGUID = cpi.ComputerGUID;
                                ch.ContainerIdentifier = cpi.ContainerIdentifier;
                                ch.Mode = cpi.Mode;
                                ch.Title = string.Format(Builder.GetLanguageString("label_ShowPasswordFor", false), cpi.Hostname.HTMLEncode());
                                ch.Append(entraDevice.DisplayName.HTMLEncode());
                            }
                        }

                        // This method writes no password, expiry or alert value; these cells hold
                        // only a non-breaking space.
                        tr.AddCell("&nbsp;", new ComponentAttributes(null, null, new string[] { "pwd-col" }));
                        tr.AddCell("&nbsp;", new ComponentAttributes(null, null, new string[] { "pwd-exp-col" }));
                        tr.AddCell("&nbsp;", new ComponentAttributes(null, null, new string[] { "comp-alert-cell text-right text-danger" }));
                    }

                }
            }
        }

        // Pagination control.
        if (string.IsNullOrWhiteSpace(_newNextPageUrl) == false)
        {
            using Div forename = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, new string[] { "text-right" }));
            // Only a numeric key goes into the link, and the URL stays stored against the user.
            // Example: container 42, limit 50, key 7 gives /index.html?c=42&limit=50&next=7, which
            // ProcessPreAuthInputs resolves on the next request.
            long nextKey = EntraUserPaginationRegister.Register(UserObject.UserID, _newNextPageUrl);
            using Anchor nextPage = new Anchor(Builder.HTMLContent);
            nextPage.Icon = LineAwesomeIcon.ArrowRightSolid;
            nextPage.Text = Builder.GetLanguageString("label_NextPage", false);
            nextPage.HREF = $"/index.html?c={Container.ContainerID}";
            // The limit is left out at the default because ProcessPreAuthInputs falls back to 30
            // when it is absent.
            if (_limit != DEFAULT_LIMIT)
            {
                nextPage.HREF = $"{nextPage.HREF}&limit={_limit}";
            }
            nextPage.HREF = $"{nextPage.HREF}&next={nextKey}";
        }

    }



    #endregion
}
