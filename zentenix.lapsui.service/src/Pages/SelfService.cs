/*
 * Renders the self-service page into the shared "index.html" template: a navigation bar with the
 * self-service entry current, then a main box holding a self-service computer list. The list is
 * built during this page's own request, and the combined markup replaces the template's content
 * placeholder.
 */
using zentenix.http.Components;
using zentenix.http.Components.Layout;
using zentenix.lapsui.service.Ajax.Computers.ComputerList;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;
using System.Linq;
using System.Text;

namespace zentenix.lapsui.service.Pages
{
    [DResourceAttr("selfservice.html", 0, 1)]
    class SelfService : TemplatePage
    {
        public SelfService()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            PageTitle = Builder.GetLanguageString("pages_SelfService_Title", false);
        }

        public override void BuildHTML()
        {
            StringBuilder HTML = new StringBuilder();

            MainNavbar.Pages CurrentPage = MainNavbar.Pages.SelfService;
            // The body is empty, so the navbar writes all of its markup through construction and
            // disposal.
            using (MainNavbar navbar = new MainNavbar(HTML, Builder.Session, UserObject, CurrentPage, null))
            {

            }
            using (Main main = new Main(HTML, new ComponentAttributes("computer-list", null, new string[] { "container page-container box-shadow" })))
            {
                SelfServiceList listControl = new SelfServiceList();
                // The list is initialised with this page's session and request data, and its CSRF
                // requirement is turned off first.
                listControl.DisableCSRFRequirement();
                listControl.InitializeBuilder(Builder.Session, Builder.RequestData);
                main.Append(listControl.Build());
            }

            AddPageSection("<!--CONTENT-->", HTML.ToString(), true);
        }

    }
}
