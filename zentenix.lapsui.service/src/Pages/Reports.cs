/*
 * Renders the reports page. Only a logged-in user whose Settings carry one particular bit passes
 * Authorized. After that, the requested report name is read from the "report" request value, and
 * BuildHTML hands it to ReportBase to produce the report markup inside the page container. Output
 * is gathered in one StringBuilder and always placed into the template's content placeholder, even
 * when the method leaves early because the user is missing.
 */
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.log;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.lapsui.configuration;
using zentenix.lapsui.language;
using zentenix.lapsui.service.Ajax.Reports;
using zentenix.lapsui.service.SpecComponents;
using system = System;

namespace zentenix.lapsui.service.Pages
{
    [zentenix.resourcemanager.DResourceAttr("reports.html", 1, 1)]
    internal class Reports : TemplatePage
    {
        private string CurrentReport;

        public Reports() : base()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            RequiresCSRF = false;
            PageTitle = Builder.GetLanguageString("pages_Reports_Title");
        }

        public override bool Authorized()
        {
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                Log.Write("Attempt to access reports page when user not logged in. Sending them to the login page instead.");
                return false;
            }

            // Masks Settings with 1048576 (bit 20). Any Settings value without that bit, for
            // example 131072, fails here and the username is logged.
            if (((int)UserObject.Settings & 1048576) != 1048576)
            {
                Log.Write("Attempt to access reports page by a non-autherised user: {0}", LogCat.General, UserObject.SafeUsername);
                return false;
            }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            // This is read only after authorisation, so an unauthorised request never selects a
            // report. The value may be null or empty if the request omits it, and it goes to
            // ReportBase unchanged.
            CurrentReport = Builder.RequestData.GetString("report");
        }

        public override void BuildHTML()
        {
            var html = new System.Text.StringBuilder();

            try
            {
                // The using block has no body, so whatever the navbar adds to html comes from
                // creating and disposing it. That happens before either branch below, so the
                // navbar appears even on the permission-denied path.
                using (var mc = new MainNavbar(html, Builder.Session, UserObject, MainNavbar.Pages.Reports)) { }

                // With no user, the page shows a permission-denied alert and returns without
                // building any report.
                if (UserObject == null)
                {
                    Log.Write("Null User Object", LogCat.Error);

                    using (var wrapper = new Main(html, new ComponentAttributes(default, default, "container page-container box-shadow")))
                    {
                        using (var alert = new Alert(html, BootstrapColour.Danger, BootstrapColour.WarningDark))
                        {
                            alert.AppendHeader(Builder.GetLanguageString("pages_Home_PermissionDenied"));
                            alert.AppendParagraph(Builder.GetLanguageString("pages_Home_PermissionDenied_Desc"));
                        }
                    }

                    return;
                }

                using (var wrapper = new Main(html, new ComponentAttributes(default, default, "container page-container box-shadow")))
                {
                    wrapper.Initialise();

                    using (var results = new Div(html, new ComponentAttributes("report-results", default, "computer-list-container")))
                    {
                        // The report is given this page's session and request data before Build,
                        // so it renders for the same user and inputs. Its output becomes the
                        // contents of the report-results div.
                        var report = ReportBase.GetInstance(CurrentReport);
                        report.DisableCSRFRequirement();
                        report.InitializeBuilder(Builder.Session, Builder.RequestData);
                        results.Append(report.Build());
                    }
                }
            }
            finally
            {
                // This sits in finally so the content placeholder is filled on every path,
                // including the early return and any exception thrown while building.
                AddPageSection("<!--CONTENT-->", html.ToString());
            }
        }
    }
}
