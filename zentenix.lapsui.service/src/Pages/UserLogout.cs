/*
 * Serves the logout response with UserLogin's page behaviour. It uses index.html, needs no
 * logged-in user and returns 401 Unauthorized under the login page title.
 */
using System.Net;

using zentenix.http.Components;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.system;

using zentenix.lapsui.service.Ajax;
using zentenix.lapsui.service.SpecComponents;
using zentenix.resourcemanager;

namespace zentenix.lapsui.service.Pages
{
    internal class UserLogout : UserLogin
    {
        public UserLogout() : base()
        {
            base.TemplateName = "index.html";
        }


        public override void Initialize()
        {
            base.Initialize();
            // Assigned after base.Initialize, so these values are the last ones this class sets.
            base.RequiresLoggedInUser = false;
            base.StatusCode = HttpStatusCode.Unauthorized;
            base.StatusMessage = "Unauthorized";

            base.PageTitle = base.Builder.GetLanguageString("pages_Login_Title");
        }
    }
}
