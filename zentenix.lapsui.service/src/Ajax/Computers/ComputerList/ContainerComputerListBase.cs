/*
 * Renders the computer list for one Active Directory container inside a div, together with
 * breadcrumb navigation and navbars of control buttons. BuildHTML calls the subclass's
 * BuildComputerList. If that throws, it writes a danger alert with the exception message and logs
 * the exception, and the bottom control bar is added either way. UserPermission, set through
 * SetUserPermissions before BuildHTML runs, decides which permission-bound buttons and tasks
 * appear. Breadcrumbs and ADContainersToDropdown build the path to the container and filter
 * sibling and child containers by the user's permission flags and the
 * HideBreadcrumbsOnPermissionDenied setting.
 */
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Navbar;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db;
using zentenix.lapsui.service;
using zentenix.lapsui.service.Management.ComputerManagement;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System;
using zentenix.lapsui.configuration;
using static zentenix.lapsui.service.Management.ComputerManagement.ComputerManagementTask;

namespace zentenix.lapsui.service.Ajax.Computers.ComputerList
{
    abstract class ContainerComputerListBase : AjaxResource
    {
        public ADContainer Container { get; protected set; }
        /// <summary>
        /// Starts with no flags set, so the Display Passwords button is left out until
        /// SetUserPermissions supplies ViewPasswords.
        /// </summary>
        protected ContainerPermission UserPermission = 0;
        /// <summary>
        /// Starts false; the Manage Notifications item is added only when this is set to true.
        /// </summary>
        protected bool ShowNotificationsButton = false;

        public ContainerComputerListBase(ADContainer container) : base()
        {
            Container = container;
        }

        /// <summary>
        /// The computer list is built inside a try so that a failure becomes an inline alert rather
        /// than an empty response.
        /// </summary>
        public override void BuildHTML()
        {
            using (Div div = new Div(Builder.HTMLContent))
            {
                try
                {
                    BuildComputerList();
                }
                catch (Exception ex)
                {
                    using (Alert alert = new Alert(Builder.HTMLContent))
                    {
                        alert.BackgroundColour = zentenix.http.Components.Bootstrap.BootstrapColour.Danger;
                        alert.Append(ex.Message);
                    }
                    Log.WriteException("Exception getting Home Page", ex);
                }
                finally
                {
                    // This runs in finally, so the bottom bar (isTop false, isSearch false) is
                    // written even after an exception, after the alert and inside the same div.
                    AddControlButtons(false, false, UserPermission);
                }
            }
        }
        public void SetUserPermissions(ContainerPermission userPermissions)
        {
            UserPermission = userPermissions;
        }
        protected abstract void BuildComputerList();
        /// <summary>
        /// Renders the chain of containers from the top of the loaded branch down to Container.
        /// Ancestors are links or sibling dropdowns, and the end node is a dropdown of its child
        /// containers when any are available.
        /// </summary>
        protected void Breadcrumbs()
        {
            using (zentenix.http.Components.Bootstrap.BreadCrumbs crumbs = new zentenix.http.Components.Bootstrap.BreadCrumbs(Builder.HTMLContent))
            {
                // The returned list is ordered from the top of the branch down to Container, so
                // its last entry is the end node handled after the loop.
                var ccTree = ADContainerTree.LoadBranchFromEndPoint(Container.ContainerID, Builder.Session.UserID, true, UserSettings.EnabledAdvancedBreadcrumbs, UserObject.UserIsAdmin());
                if (ccTree != null && ccTree.Count > 0)
                {
                    // Stops one short of the end because the last entry is rendered separately
                    // below. For a branch of three entries, only indexes 0 and 1 are handled here.
                    for (int i = 0; i < ccTree.Count -1; i++)
                    {
                        // A non-admin with no permission on an ancestor gets no link. The crumb is
                        // either left out entirely when HideBreadcrumbsOnPermissionDenied is set,
                        // or shown as an unlinked dropdown or inactive item.
                        if (!UserObject.UserIsAdmin() && ccTree[i].UserPermission ==  0)
                        {
                            if (!Security.HideBreadcrumbsOnPermissionDenied)
                            {
                                if (ccTree[i].Siblings != null && ccTree[i].Siblings.Count > 0)
                                {
                                    var dItems = ADContainersToDropdown(ccTree[i].Siblings).ToArray();
                                    crumbs.AddAnchoredDropdownItem(ccTree[i].GetDisplayName(Builder.Session.Language), null, dItems);
                                }
                                else
                                {
                                    // The first-item flag is true only for index 0 when it is not
                                    // also the last entry.
                                    crumbs.AddInactiveItem(ccTree[i].GetDisplayName(Builder.Session.Language), i == 0 && i != ccTree.Count - 1, i == ccTree.Count - 1);
                                }
                            }
                        }
                        else if (ccTree[i].Siblings != null && ccTree[i].Siblings.Count > 0)
                        {
                            var dItems = ADContainersToDropdown(ccTree[i].Siblings).ToArray();
                            crumbs.AddAnchoredDropdownItem(ccTree[i].GetDisplayName(Builder.Session.Language), $"index.html?c={ccTree[i].ContainerID.ToString()}", dItems);
                        }
                        else
                        {
                            crumbs.AddItem($"index.html?c={ccTree[i].ContainerID.ToString()}", ccTree[i].GetDisplayName(Builder.Session.Language), i == 0 && i != ccTree.Count - 1, i == ccTree.Count - 1);
                        }
                    }
                    // add child collections on end node
                    var cCont = ADContainerTree.LoadChildren(Container.ContainerID, Builder.Session.UserID, (UserObject.Settings & User.UserSetting.AdminPanelVisible) == User.UserSetting.AdminPanelVisible);
                    if (cCont != null && cCont.Count > 0)
                    {
                        // The filtered list can come back empty even when cCont is not, because
                        // denied children are dropped when hiding is configured. The else branch
                        // then falls back to a plain link.
                        var dItems = ADContainersToDropdown(cCont);
                        if (dItems != null && dItems.Count > 0)
                        {
                            // The header goes in at index 0 only after at least one real item
                            // exists, so a dropdown never holds just a header.
                            dItems.Insert(0, new zentenix.http.Components.Bootstrap.BreadCrumbs.DropDownItem() { Name = "Child Containers", IsHeader = true });
                            crumbs.AddDropdownItem(ccTree[ccTree.Count - 1].GetDisplayName(Builder.Session.Language), dItems.ToArray());
                        }
                        else
                        {
                            crumbs.AddItem($"index.html?c={ccTree[ccTree.Count - 1].ContainerID.ToString()}", ccTree[ccTree.Count - 1].GetDisplayName(Builder.Session.Language), false, true);
                        }
                    }
                    else
                    {
                        crumbs.AddItem($"index.html?c={ccTree[ccTree.Count - 1].ContainerID.ToString()}", ccTree[ccTree.Count - 1].GetDisplayName(Builder.Session.Language), false, true);
                    }
                }
            }
        }
        /// <summary>
        /// The text returned here is HTML-encoded and shown in quotes on the search toggle button
        /// of the top bar.
        /// </summary>
        protected virtual string GetSearchString()
        {
            return "";
        }
        /// <summary>
        /// Builds a navbar of actions. Search appears unless isSearch is set, and Manage
        /// Notifications appears when ShowNotificationsButton is set. Display Passwords needs the
        /// ViewPasswords flag, and More Actions appears when there are enabled tasks.
        /// </summary>
        protected void AddControlButtons(bool isTop, bool isSearch, ContainerPermission containerPermissions)
        {
            IReadOnlyList<CMTInfo> taskList = null;
            // Users with the admin panel visible get the admin task list, whatever
            // containerPermissions holds.
            if ((UserObject.Settings & User.UserSetting.AdminPanelVisible) == User.UserSetting.AdminPanelVisible)
            {
                taskList = GetAllEnabledTasksForAdmin();
            }
            else
            {
                taskList = GetAllEnabledTasksForUser(containerPermissions);
            }
            using (zentenix.http.Components.Bootstrap.Navbar.Navbar navBar = new zentenix.http.Components.Bootstrap.Navbar.Navbar(Builder.HTMLContent, new ComponentAttributes(null, null, "px-0")))
            {
                // Top and bottom bars get different collapse IDs so that both can exist on one
                // page without sharing a toggle target.
                navBar.CollapseID = "controls-col-" + (isTop ? "top" : "bottom");
                navBar.ToggleCollapseHint = Builder.Session.Language.GetString("navbar_ToggleControls");
                navBar.ResponsiveBehaviour = Navbar.ResponsiveBehaviourType.HideMenuOverMediumBreak;
                navBar.Theme = Navbar.NavbarTheme.Light;
                navBar.Placement = Navbar.NavbarPlacement.StaticToViewport;
                navBar.CollapseClasses = "computer-list-controls ml-auto";

                if (isTop)
                {
                    navBar.IconIsImage = false;
                    if (isSearch)
                    {
                        // add search string
                        StringBuilder searchString = new StringBuilder();
                        searchString.Append($"{Builder.GetLanguageString("label_Search", false)}: ");
                        // The button is written into searchString rather than into the page, and
                        // the resulting markup becomes the navbar title.
                        using (Button b = new Button(searchString, new ComponentAttributes(null, null, "btn-search-toggle")))
                        {
                            b.Type = Button.ButtonType.Link;
                            b.Style = Button.ButtonStyle.Light;
                            b.Attributes.AddCustomAttribute("data-toggle", "collapse");
                            b.Attributes.AddCustomAttribute("data-target", "#search-expand");
                            b.Attributes.AddCustomAttribute("aria-expanded", "false");
                            b.Attributes.AddCustomAttribute("aria-controls", "search-expand");
                            b.AppendFormat("\"{0}\" <i class=\"la la-caret-down\"></i>", GetSearchString().HTMLEncode());
                        }
                        navBar.Icon = LineAwesome.ToItalic(LineAwesomeIcon.Undo, zentenix.http.Components.Bootstrap.BootstrapColour.Dark);
                        navBar.Title = searchString.ToString();
                    }
                    else
                    {
                        navBar.Icon = LineAwesome.ToItalic(LineAwesomeIcon.FolderOpen, zentenix.http.Components.Bootstrap.BootstrapColour.Dark);
                        navBar.Title = Container.GetDisplayName(Builder.Session.Language, true);
                    }

                    navBar.Attributes.AddClass("computer-list-header");
                }
                else
                {
                    navBar.Attributes.AddClass("justify-content-end");
                    navBar.Attributes.AddClass("computer-list-footer");
                }
                if (!isSearch)
                {
                    HTMLComponent t = navBar.AddNavbarItem(null, "btn-cl-search", Builder.GetLanguageString("button_Search", false), Builder.GetLanguageString("button_Search_Title", false), "#", LineAwesomeIcon.Undo);
                }
                if (ShowNotificationsButton)
                {
                    HTMLComponent t = navBar.AddNavbarItem(null, "btn-cl-mannot", Builder.GetLanguageString("button_ManageNotifications", false), Builder.GetLanguageString("button_ManageNotifications_Title", false), "#", LineAwesomeIcon.Bell);
                }
                // ViewPasswords is tested as a bit flag, so any combination that includes it shows
                // the button.
                if ((containerPermissions & ContainerPermission.ViewPasswords) == ContainerPermission.ViewPasswords)
                {
                    HTMLComponent t = navBar.AddNavbarItem(null, "btn-cl-showpass", Builder.GetLanguageString("button_DisplayPasswords", false), Builder.GetLanguageString("button_DisplayPasswords_Title", false), "#", LineAwesomeIcon.Key);
                    // The button is rendered disabled and tagged req-selected-computer, the same
                    // class given to every task item below.
                    t.Attributes.Disable();
                    t.Attributes.AddClass("req-selected-computer");
                }

                if (taskList != null && taskList.Count > 0)
                {
                    // Only the top instance gets the -top suffix, keeping the two dropdown IDs
                    // distinct.
                    string id = "btn-cl-moreactions" + (isTop ? "-top" : "");
                    NavbarDropdown nDD = navBar.AddNavbarDropdownItem(id, Builder.GetLanguageString("button_MoreActions", false), Builder.GetLanguageString("button_MoreActions", false), "#", LineAwesomeIcon.EllipsisV, false);
                    nDD.DropdownAlignRight = true;
                    // In the bottom bar the menu opens upward.
                    nDD.DropUp = !isTop;

                    foreach (var t in taskList)
                    {
                        // Each task's GUID becomes the item's element ID, and every item starts
                        // with the disabled class.
                        nDD.AddDropdownItem(Builder.GetLanguageString(t.NameString, false), "#", t.Icon, Builder.GetLanguageString(t.DescriptionString, false), new ComponentAttributes(t.GUID, null, "btn-cl-runtask req-selected-computer disabled"));
                    }
                }
            }
        }


        /// <summary>
        /// Converts containers into dropdown entries. A container counts as permitted for admins or
        /// when at least one of Extend, ViewPasswords or UnlockAccount is set. For example, a
        /// container with none of these flags is dropped if HideBreadcrumbsOnPermissionDenied is
        /// set; otherwise it is listed disabled with href "#".
        /// </summary>
        protected List<BreadCrumbs.DropDownItem> ADContainersToDropdown(IReadOnlyList<ADContainer.ADContainerWithPermission> adContainers)
        {
            List<BreadCrumbs.DropDownItem> dItems = new List<BreadCrumbs.DropDownItem>();
            foreach (var c in adContainers)
            {
                bool hasPerm = false;
                if (UserObject.UserIsAdmin() || (c.UserPermission & (ContainerPermission.Extend | ContainerPermission.ViewPasswords | ContainerPermission.UnlockAccount)) != 0)
                {
                    hasPerm = true;
                }
                if (hasPerm || !Security.HideBreadcrumbsOnPermissionDenied)
                {
                    // Permitted entries link with a relative "?c=" query, while the breadcrumb
                    // items above use "index.html?c=".
                    dItems.Add(new zentenix.http.Components.Bootstrap.BreadCrumbs.DropDownItem() { Name = c.GetDisplayName(Builder.Session.Language), HREF = hasPerm ? $"?c={c.ContainerID}" : "#", Icon = LineAwesomeIcon.Folder, Disabled = !hasPerm });
                }
            }
            return dItems;
        }
    }
}
