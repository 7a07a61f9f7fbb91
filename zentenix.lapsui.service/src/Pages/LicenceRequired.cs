/*
 * Shows the licence-required screen and lets a visitor submit an access ID and a reference to
 * refresh the licence. ProcessPostAuthInputs runs the refresh only when both values are present
 * and non-blank, and it keeps the outcome. BuildHTML then shows a success alert with a link home
 * when that outcome is true. Otherwise it shows an error alert whose message depends on
 * LicenceBase.LicenceStatus. No logged-in user is needed and no navbar is drawn.
 */
using System;
using System.Text;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.DResource;
using zentenix.lapsui.service.Config.Licencing;
using zentenix.system;

namespace zentenix.lapsui.service.Pages
{
    class LicenceRequired : TemplatePage
    {
        /// <summary>
        /// Null when no refresh ran in this request, and false when one ran and failed. Both of
        /// those cases render the error alert.
        /// </summary>
        bool? licenceRefreshResult = null;

        public LicenceRequired() : base()
        {
            TemplateName = "index.html";
        }

        public override bool Authorized()
        {
            return base.Authorized();
        }

        public override void Initialize()
        {
            base.Initialize();
            // Turned off after base initialisation so the page can be shown to visitors who are
            // not logged in.
            RequiresLoggedInUser = false;
            PageTitle = Builder.GetLanguageString("pages_LicenceRequired_Title");
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();
            // Both keys must exist and both values must be non-blank. Otherwise no refresh runs
            // and the result stays null.
            if (Builder.RequestData.ContainsKey("lic-accessid") && Builder.RequestData.ContainsKey("lic-crn"))
            {
                string accessID = Builder.RequestData.GetString("lic-accessid", null, Request.PostDataType.Session, ExtensionMethods.FilterType.Clean, ExtensionMethods.FilterFlags.None);
                string licCrn = Builder.RequestData.GetString("lic-crn", null, Request.PostDataType.Session, ExtensionMethods.FilterType.Clean, ExtensionMethods.FilterFlags.None);
                if (!string.IsNullOrWhiteSpace(accessID) && !string.IsNullOrWhiteSpace(licCrn))
                {
                    LicenceRefresh refresh = new LicenceRefresh();
                    // The boolean is kept for BuildHTML, which runs later in the same request.
                    licenceRefreshResult = refresh.RefreshLicence(licCrn, accessID);
                }
            }
        }

        public override void BuildHTML()
        {
            StringBuilder builder = new StringBuilder();
            using (Div container = new Div(builder, new ComponentAttributes(classList: new string[] { "container" })))
            {
                // Only an explicit true result shows the success alert.
                if (licenceRefreshResult != null && licenceRefreshResult.Value)
                {
                    using (Alert success = new Alert(builder, BootstrapColour.Success, BootstrapColour.Secondary, new ComponentAttributes(classList: new string[] { "mt-4" })))
                    {
                        success.AppendHeader("<i class=\"la la-check-circle text-success\"></i> " + Builder.GetLanguageString("pages_LicenceRequired_RefreshSuccess_Head"));
                        success.AppendParagraph(Builder.GetLanguageString("pages_LicenceRequired_RefreshSuccess_Desc"));
                        using (Anchor anchor = new Anchor(builder, "/", new ComponentAttributes(classList: new string[] { "btn btn-outline-primary mt-4" })))
                        {
                            anchor.Append(Builder.GetLanguageString("pages_LicenceRequired_RefreshSuccess_ReturnHome"));
                        }
                    }
                }
                else
                {
                    using (Alert alert = new Alert(builder, BootstrapColour.Danger, BootstrapColour.Secondary, new ComponentAttributes(classList: new string[] { "mt-3" })))
                    {
                        alert.AppendHeader("<i class=\"la la-exclamation-triangle text-primary\"></i> " + Builder.GetLanguageString("pages_LicenceRequired_Head"));
                        alert.AppendParagraph(Builder.GetLanguageString("pages_LicenceRequired_Desc"));
                        using (Div lkm = new Div(builder, new ComponentAttributes(classList: new string[] { "text-center text-success mb-4" })))
                        {
                            // The folder path is written as literal text inside the alert.
                            lkm.Append("C:\\ProgramData\\Int64 Software Ltd\\OVERLAPS\\");
                        }
                        // The status selects the explanation: no file, no valid file, or a generic
                        // problem message for any other status.
                        if (LicenceBase.LicenceStatus == LicenceBase.LICENSE_RESULT.NoFileFound)
                        {
                            alert.AppendParagraph(Builder.GetLanguageString("pages_LicenceRequired_NoFileFound"), "mb-4");
                        }
                        else if (LicenceBase.LicenceStatus == LicenceBase.LICENSE_RESULT.NoValidFileFound)
                        {
                            alert.AppendParagraph(Builder.GetLanguageString("pages_LicenceRequired_NoValidFiles"), "mb-4");
                        }
                        else
                        {
                            alert.AppendParagraph(Builder.GetLanguageString("pages_LicenceRequired_ProblemOccurred"), "mb-4");
                        }
                        builder.Append("<hr>");
                        //licence help

                        using (Anchor help = new Anchor(builder, new ComponentAttributes(classList: new string[] { "btn btn-block btn-primary mt-4" })))
                        {
                            help.HREF = "https://zentenix.example/overlaps/downloads/";
                            help.Target = Anchor.AnchorTarget.Blank;
                            help.Icon = LineAwesomeIcon.DownloadAlt;
                            help.Append(Builder.GetLanguageString("pages_LicenceRequired_GoToDownloads"));
                        }
                    }
                }
            }

            // The content is added directly, outside any try/finally, so it is added only when
            // building completes.
            AddPageSection("<!--CONTENT-->", builder.ToString(), true);
        }
    }
}
