/*
 * Renders the authorisation requests page. ProcessPostAuthInputs must run before BuildHTML because
 * it sets userIsAuthoriser and section, and BuildHTML reads both. From the user's permissions and
 * the posted "section" field it picks one of three tabs. BuildHTML then writes the navbar, a
 * heading, the tab strip and the chosen tab's list into one StringBuilder. That markup replaces
 * the template's content placeholder. Users who are not authorisers only ever get the "my
 * requests" tab and list.
 */
using System.Linq;
using System.Text;
using zentenix.http.DResource;
using zentenix.http.Components;
using System.Runtime.CompilerServices;
using zentenix.system.Localization;
using zentenix.lapsui.service.SpecComponents;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.system;
using zentenix.http.Request;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.lapsui.service.Ajax.Authorisation;
using zentenix.http.Components.Layout;

namespace zentenix.lapsui.service.Pages
{
    [resourcemanager.DResourceAttr("authorisation.html")]
    class Authorisation : TemplatePage
    {
        /// <summary>
        /// The three tabs. Only authorisers can reach PendingRequests and History.
        /// </summary>
        private enum AuthSection : int
        {
            MyRequests,
            PendingRequests,
            History
        }
        AuthSection section;

        private bool userIsAuthoriser;

        public Authorisation()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            PageTitle = Builder.GetLanguageString("pages_Authorisation_Title");
        }

        public override void ProcessPostAuthInputs()
        {
            // A user counts as an authoriser if any of three checks passes: the EditSettings flag,
            // or either of the two database checks on the session's user ID. The checks stop at
            // the first one that succeeds.
            userIsAuthoriser = UserObject.Settings.HasFlag(db.LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) || db.LAPSDB.Security.AuthorisationRequest.UserIsAuthoriser(Builder.Session.UserID) || db.LAPSDB.UserSettings.SelfService.UserIsAuthoriser(Builder.Session.UserID);
            if (userIsAuthoriser)
            {
                // The field is read from form data with a default of "pending" and filtered to
                // letters and numbers. A value matching no case, such as "all", falls through to
                // PendingRequests.
                switch (Builder.RequestData.GetString("section", "pending", PostDataType.FORM, ExtensionMethods.FilterType.LETTER_NUMBER))
                {
                    case "my":
                        section = AuthSection.MyRequests;
                        break;
                    case "pending":
                        section = AuthSection.PendingRequests;
                        break;
                    case "history":
                        section = AuthSection.History;
                        break;
                    default:
                        section = AuthSection.PendingRequests;
                        break;
                }
            } else
            {
                // Anyone who is not an authoriser is held to their own requests, whatever the form
                // sent.
                section = AuthSection.MyRequests;
            }

        }

        public override void BuildHTML()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                // The navbar needs no inner content. Only the current page is passed so it can
                // mark it.
                using (SpecComponents.MainNavbar navbar = new SpecComponents.MainNavbar(sb, Builder.Session, UserObject, MainNavbar.Pages.Authorisation))
                {

                }

                using (http.Components.Layout.Main mainContent = new http.Components.Layout.Main(sb, new ComponentAttributes(id: "authorisation-list", classes: new string[] { "container page-container box-shadow loading-container" })))
                {
                    using (HeaderText header = new HeaderText(sb, 1))
                    {
                        header.Append($"<i class=\"la la-key text-primary\"></i> {Builder.GetLanguageString("pages_Authorisation_Title")}");
                    }
                    sb.Append("<hr>");

                    using (Div primaryContent = new Div(sb, new ComponentAttributes(classes: new string[] { "computer-list-container" })))
                    {
                        using (TabControl control = new TabControl(sb, new ComponentAttributes(id: "tabcon-authorisation", classes: new string[] { })))
                        {
                            // The "my requests" tab is always shown. A tab is marked active only
                            // when it matches the chosen section.
                            control.AddAjaxTab(Builder.GetLanguageString("pages_Authorisation_Title_MyRequests"), "authr-tab-my", zentenix.http.Components.Icons.LineAwesomeIcon.ICON, "#", section == AuthSection.MyRequests, null);
                            if (userIsAuthoriser)
                            {
                                control.AddAjaxTab(Builder.GetLanguageString("pages_Authorisation_Title_PendingRequests"), "authr-tab-pending", zentenix.http.Components.Icons.LineAwesomeIcon.ROBOT, "#", section == AuthSection.PendingRequests, null);
                                control.AddAjaxTab(Builder.GetLanguageString("pages_Authorisation_Title_History"), "authr-tab-history", zentenix.http.Components.Icons.LineAwesomeIcon.HISTORY, "#", section == AuthSection.History, null);
                            }
                        }
                        // The deferred div takes its data-section attribute before Initialise is
                        // called further down, so the attribute is on the div when its tag is
                        // written.
                        using (DivDeferred content = new DivDeferred(sb, new ComponentAttributes(id: "tabmain-authorisation", classes: new string[] { })))
                        {
                            Ajax.AjaxResource resource = null;

                            // The !userIsAuthoriser test repeats the rule set in
                            // ProcessPostAuthInputs, so a non-authoriser gets their own list even
                            // if section held another value.
                            if (!userIsAuthoriser || section == AuthSection.MyRequests)
                            {
                                resource = new MyRequestListPaginated();
                                content.Attributes.AddCustomAttribute("data-section", "my");
                            } else if (section == AuthSection.PendingRequests)
                            {
                                resource = new PendingRequestListPaginated();
                                content.Attributes.AddCustomAttribute("data-section", "pending");
                            } else if (section == AuthSection.History)
                            {
                                resource = new HistoricalRequestListPaginated();
                                content.Attributes.AddCustomAttribute("data-section", "history");
                            }

                            content.Initialise();
                            // resource stays null only if section matched none of the branches. A
                            // warning alert is shown in place of the list, and the return still
                            // runs the finally block, so the partial page is kept.
                            if (resource == null)
                            {
                                using (Alert feedback = new Alert(sb))
                                {
                                    feedback.BackgroundColour = zentenix.http.Components.Bootstrap.BootstrapColour.WARNING;
                                    feedback.ForegroundColour = zentenix.http.Components.Bootstrap.BootstrapColour.DARK;

                                    feedback.Append(Builder.GetLanguageString("label_AnErrorOccurredRefreshPage"));
                                }
                                return;
                            }
                            // The list resource is built in-process from this page's session and
                            // request data, with its CSRF requirement turned off. Its HTML goes
                            // straight into the content div, so the first tab is already filled
                            // when the page loads.
                            resource.DisableCSRFRequirement();
                            resource.InitializeBuilder(Builder.Session, Builder.RequestData);

                            sb.Append(resource.Build());
                        }
                    }
                }
            }
            finally
            {
                // The finally block makes sure whatever reached sb, even after an exception or the
                // early return, is placed into the "<!--CONTENT-->" section of the template.
                AddPageSection("<!--CONTENT-->", sb.ToString(), true);
            }


        }
    }
}
