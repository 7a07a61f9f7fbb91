/*
 * Builds the landing page for a logged-in user and picks what to show from the user's settings.
 * Users who can browse, and users whose account has browsing disallowed, get the computer list.
 * Users with any self-service flag or at least one self-service entry get the self-service list.
 * Everyone else gets a no-access alert. Each list controller is created here, given this request's
 * session and data, and built, and its HTML goes inside the main container before the whole page
 * fills the template's content section.
 */
using System.Text;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Layout;
using zentenix.http.Components.Bootstrap;
using zentenix.resourcemanager;
using zentenix.lapsui.db;
using zentenix.lapsui.service.Ajax.Computers.ComputerList;
using zentenix.lapsui.service.SpecComponents;
using zentenix.log;

namespace zentenix.lapsui.service.Pages
{
    [DResourceAttr("index.html", 1, 1)]
    class Home : TemplatePage
    {
        public Home() : base()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            // CSRF is switched off for this page after base setup. The list controllers built
            // below also disable their own requirement.
            base.RequiresCSRF = false;
            PageTitle = Builder.GetLanguageString("pages_Home_Title");
        }

        public override bool Authorized()
        {
            // Short-circuit order means Session.LoggedIn is read only when the session is not
            // null.
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                Log.Write("Attempt to access home page when user not logged in. Sending them to the login page instead.");
                return false;
            }
            return true;
        }

        public override void BuildHTML()
        {
            StringBuilder page = new StringBuilder();

            MainNavbar.Pages page2Load = MainNavbar.Pages.Browse;
            // The mere presence of an s key switches the highlighted navbar entry to Search. Its
            // value is never read.
            if (Builder.RequestData.ContainsKey("s")) page2Load = MainNavbar.Pages.Search;

            try
            {
                using (MainNavbar bar = new MainNavbar(page, Builder.Session, UserObject, page2Load))
                {

                }

                // A null user gets a danger-coloured permission-denied alert. Returning here still
                // reaches the finally, so the alert is emitted.
                if (UserObject == null)
                {
                    Log.Write("Null User Object", Log.ERROR);
                    using (Main main = new Main(page, new ComponentAttributes(classList: new string?[] { "container page-container box-shadow" })))
                    {
                        using (Alert noPerm = new Alert(page, BootstrapColour.Danger, BootstrapColour.Secondary))
                        {
                            noPerm.AppendHeader(Builder.GetLanguageString("pages_Home_PermissionDenied"));
                            noPerm.AppendParagraph(Builder.GetLanguageString("pages_Home_PermissionDenied_Desc"));
                        }
                    }
                    return;
                }

                // Check if user has CHECK_HOST permission, otherwise access to only self-service items.
                if (UserObject.CanBrowse())
                {
                    // USER CAN CHECK HOSTS
                    Log.Write($"User {UserObject.Username} has permission to browse Active Directory within OVERLAPS.");
                    // The browse container has the paginated and selectable classes, which the
                    // self-service container below lacks.
                    ComponentAttributes mainContainerAttributes = new ComponentAttributes("computer-list", classList: new string?[] { "computer-list-container computer-list-paginated container selectable page-container box-shadow" });
                    using (Main main = new Main(page, mainContainerAttributes))
                    {
                        ComputerListController list = new ComputerListController();
                        // CSRF is disabled and the controller is initialised with this page's
                        // session and request data before Build, whose returned HTML is appended
                        // into main.
                        list.DisableCSRFRequirement();
                        list.InitializeBuilder(Builder.Session, Builder.RequestData);
                        main.Append(list.Build());
                    }
                }
                else if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.DisallowBrowsing) == LAPSDB.ActiveDirectory.User.UserSetting.DisallowBrowsing) // No access to Active Directory allowed
                {
                    // With browsing disallowed on the account, the same computer-list controller
                    // and container as the browse branch are built.
                    Log.Write($"User {UserObject.Username} does not have permission to browse Active Directory within OVERLAPS as browsing is disabled on their account.");
                    ComponentAttributes mainContainerAttributes = new ComponentAttributes("computer-list", classList: new string?[] { "computer-list-container computer-list-paginated container selectable page-container box-shadow" });
                    using (Main main = new Main(page, mainContainerAttributes))
                    {
                        ComputerListController list = new ComputerListController();
                        list.DisableCSRFRequirement();
                        list.InitializeBuilder(Builder.Session, Builder.RequestData);
                        main.Append(list.Build());
                    }
                }
                else if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedBy) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedBy
                      || (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByWithAuth) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByWithAuth
                      || (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByJustification) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceManagedByJustification
                      || (UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceEntraOwned) == LAPSDB.ActiveDirectory.User.UserSetting.SelfServiceEntraOwned
                      || LAPSDB.UserSettings.SelfService.Count(UserObject.UserID) > 0)
                {
                    // Reached when any of the four self-service flags is fully set, or the user
                    // has at least one self-service entry. The count query runs only if none of
                    // the flags matched.
                    Log.Write($"User {UserObject.Username} has access to Self-Service computers.");
                    using (Main main = new Main(page, new ComponentAttributes("computer-list", classList: new string?[] { "computer-list-container container page-container box-shadow" })))
                    {
                        SelfServiceList list = new SelfServiceList();
                        list.DisableCSRFRequirement();
                        list.InitializeBuilder(Builder.Session, Builder.RequestData);
                        main.Append(list.Build());
                    }
                }
                else
                {
                    // USER CANNOT CHECK HOSTS AND CANNOT SEARCH
                    Log.Write($"User {UserObject.Username} does not have permission to browse any containers, cannot search, and does not have any Self-Service computers.");
                    // With no permitted list, the user sees a primary-coloured no-access alert
                    // rather than the danger colour used for a null user.
                    using (Main main = new Main(page, new ComponentAttributes(classList: new string?[] { "container page-container box-shadow" })))
                    {
                        using (Alert noPerm = new Alert(page, BootstrapColour.Primary, BootstrapColour.Secondary))
                        {
                            noPerm.AppendHeader(Builder.GetLanguageString("pages_Home_NoAccess"));
                            noPerm.AppendParagraph(Builder.GetLanguageString("pages_Home_NoAccess_Desc"));
                        }
                    }
                }
            }
            finally
            {
                // The finally guarantees the content section is added even after the early return
                // for a null user.
                AddPageSection("<!--CONTENT-->", page.ToString(), true);
            }
        }
    }
}
