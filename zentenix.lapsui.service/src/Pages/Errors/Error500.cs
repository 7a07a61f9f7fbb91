using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Layout;
using zentenix.lapsui.service.SpecComponents;
using zentenix.log;
using System.Net;
using System.Text;

namespace zentenix.lapsui.service.Pages.Errors
{
    /// <summary>
    /// Represents an HTTP 500 Internal Server Error message/template.
    /// </summary>
    public class Error500 : TemplatePage
    {
        /// <summary>
        /// Kept for both the log entry and the visible message.
        /// </summary>
        private readonly string _requestedURL;

        /// <summary>
        /// Gets or sets an optional error message to explain the 500 error.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Initialises a new Error500 class.
        /// </summary>
        /// <param name="requestedURL">The URL that was originally requested.</param>
        public Error500(string requestedURL)
             : base("index.html")
        {
            // Set page title and status code
            PageTitle = "500 | Internal Server Error";
            // The status is set in the constructor so it applies however the body is rendered.
            StatusCode = HttpStatusCode.InternalServerError;
            StatusMessage = "Internal Server Error";

            // Store constructor parameters
            _requestedURL = requestedURL;

            // Assign default message
            ErrorMessage = "A problem occurred processing your request. Please try again.";
        }

        /// <summary>
        /// Login is not required, so a failure in session handling can still render this page.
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

            // Attempt to log the event
            Log.Write("Error 500 (Internal Server Error) on {0}: {1}.", LogCat.Critical, _requestedURL, string.IsNullOrWhiteSpace(ErrorMessage) ? "No further information." : ErrorMessage);

            // Add document navbar
            using (new MainNavbar(html, Builder.Session, UserObject))
            {
            }

            // Add Main page section
            using (new Main(html, new ComponentAttributes(cssclasses: "container page-container box-shadow")))
            {
                using (Alert alert = new(html, BootstrapColour.Danger, BootstrapColour.White, new ComponentAttributes(cssclasses: "mt-4")))
                {
                    alert.AppendHeader(Builder.GetLanguageString("error_500_Title", false));
                    alert.AppendParagraph(string.Format(Builder.GetLanguageString("error_500_Content", false), _requestedURL));
                    // Setting ErrorMessage to null or blank hides the detail paragraph, leaving
                    // only the generic text that quotes the URL.
                    if (!string.IsNullOrWhiteSpace(ErrorMessage))
                    {
                        alert.AppendParagraph(string.Format(Builder.GetLanguageString("error_500_Error", false), ErrorMessage));
                    }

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
