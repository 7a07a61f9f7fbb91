/*
 * Renders the computer management page. The page requires no CSRF token. Authorized admits a user
 * only if they are logged in and either have EditSettings or can run computer tasks. BuildHTML
 * writes the navbar, then a main container whose body is produced in-process by the
 * ComputerManagementContent resource. The result goes into the template's content placeholder.
 */
using zentenix.http.Components;
using zentenix.http.DResource;
using zentenix.lapsui.service.SpecComponents;
using zentenix.log;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Pages
{
    [resourcemanager.DResourceAttr("management.html")]
    class Management : TemplatePage
    {
        public Management()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            RequiresCSRF = false;
            PageTitle = Builder.GetLanguageString("pages_Management_Title");
        }

        public override bool Authorized()
        {
            // A missing user object, a missing session or a session that is not logged in each
            // cause a logged denial.
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                Log.Write("Attempt to access Computer Management page when user not logged in.");
                return false;
            }

            // Denial needs both conditions: no EditSettings flag and no computer tasks the user
            // may run. Either permission alone is enough to pass.
            if (!UserObject.Settings.HasFlag(db.LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) && (!UserObject.CanRunComputerTasks()))
            {
                Log.Write("Attempt to access Computer Management page, but user does not have permission to any management tasks.");
                return false;
            }

            return true;
        }

        public override void BuildHTML()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                using (SpecComponents.MainNavbar navbar = new SpecComponents.MainNavbar(sb, Builder.Session, UserObject, MainNavbar.Pages.ComputerManagement))
                {

                }

                using (http.Components.Layout.Main content = new http.Components.Layout.Main(sb, new ComponentAttributes(id: "comp-man-container", classes: new string[] { "container page-container loading-container box-shadow" })))
                {
                    // The content resource builds with this request's session and data, and its
                    // own CSRF requirement is disabled. Its HTML is appended inside the container.
                    Ajax.Computers.ComputerInfo.ComputerManagementContent managementContent = new Ajax.Computers.ComputerInfo.ComputerManagementContent();
                    managementContent.DisableCSRFRequirement();
                    managementContent.InitializeBuilder(Builder.Session, Builder.RequestData);
                    content.Append(managementContent.Build());
                }
            }
            finally
            {
                // The finally block makes sure whatever reached sb is placed into the
                // "<!--CONTENT-->" section, even if building fails.
                AddPageSection("<!--CONTENT-->", sb.ToString(), true);
            }
        }
    }
}
