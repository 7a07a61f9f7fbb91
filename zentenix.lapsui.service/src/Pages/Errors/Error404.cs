using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Layout;
using zentenix.lapsui.service.SpecComponents;
using System.Net;
using System.Text;

namespace zentenix.lapsui.service.Pages.Errors
{
    /// <summary>
    /// Represents an HTTP 404 File Not Found error message/template.
    /// </summary>
    public class Error404 : TemplatePage
    {
        /// <summary>
        /// Kept so the message can quote the missing address.
        /// </summary>
        private readonly string _requestedURL;

        /// <summary>
        /// Initialises a new Error404 class.
        /// </summary>
        /// <param name="requestedURL">The URL that was originally requested.</param>
        public Error404(string requestedURL)
             : base("index.html")
        {
            // Set page title and status code
            PageTitle = "404 | File Not Found";
            StatusCode = HttpStatusCode.NotFound;
            StatusMessage = "Not Found";

            // Store constructor parameters
            _requestedURL = requestedURL;
        }

        /// <summary>
        /// Login is not required, so unauthenticated visitors get a 404 page rather than being
        /// redirected to sign in.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            RequiresLoggedInUser = false;
        }

        /// <summary>
        /// Builds the HTML to be loaded into the template.
        /// </summary>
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
                    alert.AppendHeader(Builder.GetLanguageString("error_404_Title", false));
                    // The requested URL fills the {0} slot of the localised text, so every
                    // translation of error_404_Content must keep that placeholder.
                    alert.AppendParagraph(string.Format(Builder.GetLanguageString("error_404_Content", false), _requestedURL));

                    // The link points to the site root, which needs no knowledge of the failed
                    // path.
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
