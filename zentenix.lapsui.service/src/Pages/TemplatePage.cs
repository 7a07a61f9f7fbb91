/*
 * Provides the shared base for HTML pages that fill a text template. Initialize loads the template
 * named by TemplateName into a StringBuilder, and SetSession loads the user record for the
 * session. Subclasses write their markup through AddPageSection, and Build replaces the common
 * placeholders for language, CSRF token, titles, stylesheet, version and year. Initialize must run
 * before any AddPageSection call, because the builder is null until then. The theme and the update
 * notice both depend on the loaded user's Settings and state.
 */
using zentenix.http;
using zentenix.http.DResource;
using zentenix.lapsui.configuration;
using WebHost = zentenix.lapsui.configuration.WebHost;
using zentenix.log;
using zentenix.resourcemanager;
using System;
using System.Text;
using data = zentenix.lapsui.db;

namespace zentenix.lapsui.service.Pages
{
    public abstract class TemplatePage : DynamicHTMLResource
    {
        /// <summary>
        /// Must be set before Initialize, as the subclass constructors do. A blank name makes
        /// LoadTemplate throw.
        /// </summary>
        protected string TemplateName { get; set; }
        public string SiteTitle { get; set; }
        protected string PageTitle { get; set; }
        private StringBuilder template;
        /// <summary>
        /// Null until SetSession loads a user, and reset to default if that load fails.
        /// </summary>
        protected data.LAPSDB.ActiveDirectory.User UserObject;

        public TemplatePage() : base()
        {
            SiteTitle = Customisation.ShortPageTitle;
            PageTitle = "";
        }

        public TemplatePage(string templateName) : this()
        {
            TemplateName = templateName;
        }

        public override void Initialize()
        {
            template = new StringBuilder(LoadTemplate());
        }

        public override void SetSession(UserSession session)
        {
            base.SetSession(session);

            // A user is loaded only when the session has a non-blank distinguished name and a
            // positive user ID. Otherwise UserObject keeps its current value.
            if (session != default(UserSession) && !string.IsNullOrWhiteSpace(session.UserDistinguishedName) && session.UserID > 0)
            {
                UserObject = new data.LAPSDB.ActiveDirectory.User();

                // If the ID does not resolve to a stored user, the session is reset and the page
                // proceeds with no user.
                if (!UserObject.LoadByID(session.UserID))
                {
                    Log.Write("Failed to load user with ID {0}.", LogCat.Information, session.UserID);
                    UserObject = default;
                    session.Reset();
                }
            }
        }

        public override bool Authorized()
        {
            // Pages that override Authorized replace this check entirely, as the logged-in pages
            // do with their own session tests.
            if (RequiresLoggedInUser && UserObject == null)
            {
                return false;
            }

            return true;
        }

        public override void ProcessPreAuthInputs()
        {
        }

        public override void ProcessPostAuthInputs()
        {
        }

        private string LoadTemplate()
        {
            // With no template name set, this throws NullReferenceException carrying the property
            // name.
            if (string.IsNullOrWhiteSpace(TemplateName))
            {
                throw new NullReferenceException(nameof(TemplateName));
            }

            return ResourceManager.LoadTextResource(TemplateName);
        }

        public override string Build()
        {
            base.Build();
            // These replacements run after base.Build() and read Builder.Session directly, so a
            // session must be present by this point.
            AddPageSection("<!--LANG-->", Builder.Session.Language.CurrentLanguage);
            AddPageSection("<!--CSRF-->", Builder.Session.GetCSRFToken(), throwOnMissing: false);
            AddPageSection("<!--TITLE-->", SiteTitle ?? "OVERLAPS Pro");
            AddPageSection("<!--PAGE-->", PageTitle);
            AddPageSection("<!--CLICKTOCLOSE-->", Builder.GetLanguageString("label_ClickToClose"));
            AddPageSection("<!--AJAXTIMEOUT-->", WebHost.AjaxTimeoutInMs.ToString());

            string css = "overlaps.css";

            // Theme bits are checked in a fixed order and the first match wins. With both 131072
            // and 262144 set, the result is overlaps_light.css. With none of the three bits set,
            // or with no user, overlaps.css stays.
            if (UserObject != default(data.LAPSDB.ActiveDirectory.User))
            {
                if (((int)UserObject.Settings & 131072) == 131072)
                {
                    css = "overlaps_light.css";
                }
                else if (((int)UserObject.Settings & 262144) == 262144)
                {
                    css = "overlaps_dark.css";
                }
                else if (((int)UserObject.Settings & 524288) == 524288)
                {
                    css = "overlaps_highcontrast.css";
                }
            }

            AddPageSection("<!--STYLESHEET-->", css);

            string version;
            string localVersion = ProgramUpdate.GetFileVersion();
            bool updateAvailable = false;

            // When updates are enabled and one is available, the version text becomes a link. It
            // uses the configured UpdateURL when one is set.
            if (ProgramUpdate.Enabled() && ProgramUpdate.UpdateAvailable)
            {
                string updateLink = $"https://updates.example/overlaps/update/{localVersion}/";

                if (!string.IsNullOrWhiteSpace(ProgramUpdate.UpdateURL))
                {
                    updateLink = ProgramUpdate.UpdateURL;
                }

                version = string.Format(provider: null, "<a href=\"{0}\" title=\"" + Builder.GetLanguageString("pages_Template_UpdateAvailable_Title") + "\" target=\"_blank\" class=\"text-warning\">Version {2} (<span class=\"la la-exclamation-circle\"></span> " + Builder.GetLanguageString("pages_Template_UpdateAvailable") + ")</a>", updateLink, ProgramUpdate.LastUpdateCheckVersion, localVersion);

                // The update flag is raised only for a stored user with a pending patch
                // notification.
                if (UserObject != default(data.LAPSDB.ActiveDirectory.User) && UserObject.UserID > 0 && UserObject.IsPatchNotificationPending())
                {
                    updateAvailable = true;
                }

                // Two-factor is required when the user has a key or it is enforced for everyone.
                // Until the session property tfa-passed equals "1", the update flag is cleared
                // again.
                if (UserObject != null && (UserObject.TwoFactorKey != null || Security.EnforceTwoFactorAuthentication) && Builder.Session.GetSessionProperty("tfa-passed", default(string)) != "1")
                {
                    updateAvailable = false;
                }
            }
            else
            {
                version = "<span class=\"text-primary\">" + Builder.GetLanguageString("pages_Template_Version") + " " + localVersion + " </span>";
            }

            AddPageSection("<!--VERSION-->", version);
            // The placeholder receives "1" or "0", and outside the update branch it is always "0".
            AddPageSection("<!--UPDATEAVAILBLE-->", updateAvailable ? "1" : "0");
            AddPageSection("<!--COPYRIGHTYEAR-->", DateTime.UtcNow.Year.ToString());

            return template.ToString();
        }

        protected void AddPageSection(string sectionPlaceholder, string sectionContent, bool throwOnMissing = true)
        {
            if (template == null)
            {
                throw new NullReferenceException("Template must be loaded before adding sections.");
            }

            // StringBuilder.Replace swaps every occurrence of the placeholder, including copies
            // brought in by content inserted earlier. A placeholder that is absent from the
            // template leaves the template unchanged.
            template = template.Replace(sectionPlaceholder, sectionContent);
        }
    }
}
