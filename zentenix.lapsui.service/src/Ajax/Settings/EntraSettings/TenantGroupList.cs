/*
 * Renders the administrator-only list of groups for one Entra tenant, with a search box,
 * selectable rows and paging. The tid input picks the tenant, start gives the offset and search
 * gives the filter. A missing or non-positive tid, or a tenant that does not load, ends with a
 * message instead of the list. The tenant's VirtualContainerID and GroupPageSize drive both the
 * group count and the page query, and the count decides whether a paginator is drawn. Each row's
 * checkbox shows whether that group is enabled.
 */
using System;
using System.Linq;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Table;
using zentenix.http.DResource;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Entra;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Ajax.Settings.EntraSettings
{
    [DResourceAttr("entra-config-group-select-list.html", 1, 1)]
    class TenantGroupList : AjaxResource
    {
        /// <summary>
        /// Stays -1 until a tid input arrives. BuildHTML treats any value of 0 or below as no
        /// tenant.
        /// </summary>
        long _tenantId = -1;
        /// <summary>
        /// Offset passed both to the group query and to Pagination.
        /// </summary>
        long _start;
        /// <summary>
        /// Filter given to both CountGroups and GetGroups, so the total and the page cover the same
        /// matches.
        /// </summary>
        string _search;

        public override bool Authorized()
        {
            // Base authorization runs first. On top of it, the user must have every bit of the
            // Administrator setting.
            if (!base.Authorized())
            {
                return false;
            }
            if ((UserObject.Settings & User.UserSetting.Administrator) != User.UserSetting.Administrator)
            {
                return false;
            }
            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            if (Builder.RequestData.ContainsKey("tid"))
            {
                _tenantId = Builder.RequestData.GetInt64("tid");
            }
            // start and search are read unconditionally, unlike tid.
            _start = Builder.RequestData.GetInt64("start");
            _search = Builder.RequestData.GetString("search");
        }

        public override void BuildHTML()
        {
            if (_tenantId <= 0)
            {
                using (Paragraph noTenant = new Paragraph(Builder.HTMLContent))
                {
                    noTenant.Append(Builder.GetLanguageString("entraConfig_TenantGroupSelect_NoTenant"));
                }
                return;
            }
            // A positive ID with no stored tenant gets its own not-found message.
            EntraTenant tenant = EntraTenant.GetById(_tenantId);
            if (tenant == null)
            {
                using (Paragraph notFound = new Paragraph(Builder.HTMLContent))
                {
                    notFound.Append(Builder.GetLanguageString("entraConfig_TenantConfig_NotFound"));
                }
                return;
            }
            // Two hidden inputs carry the tenant's TID and its VirtualContainerID into the
            // rendered fragment.
            using (Input tenantDbId = new Input(Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes("tenant-db-id", "tid")))
            {
                tenantDbId.Value = tenant.TID.ToString();
            }
            using (Input tenantVcId = new Input(Builder.HTMLContent, Input.InputType.hidden, new ComponentAttributes("tenant-vc-id", "tid")))
            {
                tenantVcId.Value = tenant.VirtualContainerID.ToString();
            }
            using (new FormGroup(Builder.HTMLContent))
            {
                using (Label lblGroupSelect = new Label(Builder.HTMLContent, "tenant-group-select", null))
                {
                    lblGroupSelect.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupsForTenant") + " " + tenant.DisplayName + " ");
                    // The refresh link sits inside the label, after the tenant name.
                    using (Anchor refreshLink = new Anchor(Builder.HTMLContent, new ComponentAttributes("tenant-group-refresh")))
                    {
                        refreshLink.Text = Builder.GetLanguageString("entraConfig_TenantConfig_GroupsForTenant_Refresh");
                    }
                }
            }
            using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group")))
            {
                using (Label lblSearch = new Label(Builder.HTMLContent, "entra-group-search", new ComponentAttributes(null, null, "sr-only")))
                {
                    lblSearch.Append(Builder.GetLanguageString("label_Search"));
                }
                using (Input searchInput = new Input(Builder.HTMLContent, Input.InputType.search, new ComponentAttributes("entra-group-search")))
                {
                    searchInput.Placeholder = Builder.GetLanguageString("label_Search");
                    // Echoes the current filter back into the box. A null or whitespace-only
                    // search shows an empty box.
                    searchInput.Value = string.IsNullOrWhiteSpace(_search) ? "" : _search;
                }
                using (new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "input-group-append")))
                {
                    using (Button searchButton = new Button(Builder.HTMLContent, new ComponentAttributes("entra-group-search-submit", null, "small-width")))
                    {
                        searchButton.Type = Button.ButtonType.submit;
                        searchButton.Style = Button.ButtonStyle.primary;
                        searchButton.Icon = LineAwesomeIcon.SearchSolid;
                        // The button text is wrapped as screen-reader-only, leaving the icon as
                        // the visible content.
                        searchButton.Text = $"<span class=\"sr-only\">{Builder.GetLanguageString("button_Search")}</span>";
                    }
                }
            }
            // Count and page use the same VirtualContainerID, true flag and filter. The count
            // covers all matches, while the page holds up to GroupPageSize rows starting at
            // _start.
            long groupCount = EntraGroup.CountGroups(tenant.VirtualContainerID, true, _search);
            var groups = EntraGroup.GetGroups(tenant.VirtualContainerID, true, _start, tenant.GroupPageSize, _search);
            using (Table table = new Table(Builder.HTMLContent))
            {
                table.Responsive = true;
                table.IncludeOverlay = true;
                table.Selectable = true;
                table.ScrollConfig = ScrollContainer.ScrollConfig.Horizontal;
                using (Row hrow = table.AddHeader())
                {
                    hrow.AddSelectAllCheckbox(Builder.GetLanguageString("label_SelectAll"));
                    hrow.AddCell(Builder.GetLanguageString("entraConfig_TenantConfig_GroupsForTenant_GroupName"));
                }
                // A null or empty page result shows an overlay over placeholder rows instead of
                // group rows.
                if (groups == null || groups.Count == 0)
                {
                    table.DisplayOverlay = true;
                    table.AddEmptyRows(4, 2);
                    using (new Div(table.OverlayBuilder, new ComponentAttributes(null, null, "text-center")))
                    {
                        using (HeaderText noGroups = new HeaderText(table.OverlayBuilder, 2))
                        {
                            noGroups.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupsForTenant_NoGroups"));
                        }
                        using (Paragraph noGroupsDesc = new Paragraph(table.OverlayBuilder))
                        {
                            noGroupsDesc.Append(Builder.GetLanguageString("entraConfig_TenantConfig_GroupsForTenant_NoGroups_Desc"));
                        }
                    }
                }
                else
                {
                    foreach (var group in groups)
                    {
                        using (Row row = table.AddRow())
                        {
                            // The checkbox named gid carries the ContainerID. It is checked unless
                            // the Disabled bit is set in State, so a group with Disabled set shows
                            // unchecked.
                            row.AddCheckbox("gid", group.ContainerID.ToString(), "entgrponoff", !((group.State & ADContainer.ContainerState.Disabled) == ADContainer.ContainerState.Disabled), false);
                            // The group's GUID goes into the cell's title attribute.
                            row.AddCell(group.DisplayName, new ComponentAttributes() { Title = group.GUID });
                        }
                    }
                }
            }
            // Paging appears only when matches exceed one page. With a GroupPageSize of 50, 120
            // groups draw a paginator and 50 groups do not.
            if (groupCount > tenant.GroupPageSize)
            {
                using (Pagination pagination = new Pagination(Builder.HTMLContent, _start, tenant.GroupPageSize, groupCount, new ComponentAttributes("entgrppaginator")))
                {
                    pagination.Align = Alignment.Center;
                    pagination.PageURL = "#";
                }
            }
        }
    }
}
