using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Layout;
using zentenix.lapsui.service.SpecComponents;
using System.Net;
using System.Text;

namespace zentenix.lapsui.service.Pages.Errors
{
    /// <summary>
    /// Represents an HTTP 401 Unauthorized error message/template.
    /// </summary>
    public class Error401 : TemplatePage
    {
        /// <summary>
        /// Kept so the message can quote the address that was refused.
        /// </summary>
        private readonly string _requestedURL;

        /// <summary>
        /// Initialises a new Error401 class.
        /// </summary>
        /// <param name="requestedURL">The URL that was originally requested.</param>
        public Error401(string requestedURL)
             : base("index.html")
        {
            // Set page title and status code
            PageTitle = "401 | Unauthorized";
            // The 401 status is set in the constructor, so it holds even when the page body is
            // built later.
            StatusCode = HttpStatusCode.Unauthorized;
            StatusMessage = "Unauthorized";

            // Store constructor parameters
            _requestedURL = requestedURL;
        }

        /// <summary>
        /// Login is not required here; requiring it would make showing the unauthorised page depend
        /// on being authorised.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            RequiresLoggedInUser = false;
        }

        public override void BuildHTML()
        {
            // Create a string builder to handle the page
            StringBuilder html = new();

            // Add document navbar
            using (new MainNavbar(html, Builder.Session, UserObject))
            {
            }

            // Add Main page section
            using (new Main(html, new ComponentAttributes(cssclasses: "container page-container box-shadow")))
            {
                using (Alert alert = new(html, BootstrapColour.Danger, BootstrapColour.White, new ComponentAttributes(cssclasses: "mt-4")))
                {
                    alert.AppendHeader(Builder.GetLanguageString("error_401_Title", false));
                    // The requested URL fills the {0} slot of the localised text, so every
                    // translation of error_401_Content must keep that placeholder.
                    alert.AppendParagraph(string.Format(Builder.GetLanguageString("error_401_Content", false), _requestedURL));

                    using (var anchor = new Anchor(html, "/", new ComponentAttributes(cssclasses: "btn btn-outline-primary")))
                    {
                        anchor.Append(Builder.GetLanguageString("error_ReturnToHomepage", false));
                    }
                }
            }

            // Add final html to document template
            AddPageSection("<!--CONTENT-->", html.ToString(), true);
        }
    }
}
