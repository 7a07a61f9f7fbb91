/*
 * Renders the self-service page. It draws a navbar with SelfService as the current entry, then
 * places the self-service computer list inside the main container, and finally fills the
 * template's content section. The list controller has its CSRF requirement disabled and is
 * initialised with this request's session and data before Build produces its HTML.
 */
using System.Text;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Layout;
using zentenix.lapsui.service.Ajax.Computers.ComputerList;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Pages
{
    [DResourceAttr("selfservice.html", 1, 1)]
    class SelfServicePage : TemplatePage
    {
        public SelfServicePage() : base()
        {
            TemplateName = "index.html";
        }

        /// <summary>
        /// There is no Authorized override, so access rests entirely on the base page check.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            PageTitle = Builder.GetLanguageString("pages_SelfService_Title");
        }

        public override void BuildHTML()
        {
            StringBuilder builder = new StringBuilder();

            MainNavbar.Pages page2Load = MainNavbar.Pages.SelfService;

            using (MainNavbar bar = new MainNavbar(builder, Builder.Session, UserObject, page2Load))
            {

            }

            // This container is styled the same as the self-service container on the home page.
            using (Main main = new Main(builder, new ComponentAttributes("computer-list", classList: new string?[] { "computer-list-container container page-container box-shadow" })))
            {
                SelfServiceList list = new SelfServiceList();
                list.DisableCSRFRequirement();
                list.InitializeBuilder(Builder.Session, Builder.RequestData);
                main.Append(list.Build());
            }

            AddPageSection("<!--CONTENT-->", builder.ToString(), true);
        }
    }
}
