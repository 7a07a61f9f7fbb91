/*
 * Renders the settings page as a tab strip plus one settings section, and loads that section's
 * content into a form. Authorized admits users holding EditSettings or EditSelfService.
 * ProcessPostAuthInputs then turns the section query value into a section component and enum
 * value. BuildHTML reads both to mark the active tab, set the form's target and embed the
 * component's output. That order is required, because sectionComponent is only assigned in
 * ProcessPostAuthInputs. Users without EditSettings are held to the users-and-groups section, both
 * in the tabs shown and in the section that is built.
 */
using System;
using System.Linq;
using System.Text;

using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap.Tabs;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.http.Request;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.SpecComponents;
using zentenix.system;
using zentenix.lapsui.service.Ajax;
using zentenix.lapsui.service.Ajax.Settings.Sections.Settings;
using zentenix.lapsui.service.Ajax.Settings.Sections.Email;
using zentenix.lapsui.service.Ajax.Settings.Sections.Permissions;
using zentenix.lapsui.service.Ajax.Settings.Sections.Users;
using zentenix.lapsui.service.Ajax.Settings.Sections.Diagnostics;
using zentenix.resourcemanager;
using zentenix.lapsui.service.Ajax.Settings.Sections.Other;

namespace zentenix.lapsui.service.Pages
{
    /// <summary>
    /// The class serves config.html. Every tab URL and form action below points back to it with a
    /// section query parameter.
    /// </summary>
    [DResourceAttr("config.html", 1, 1)]
    internal class Config : TemplatePage
    {
        /// <summary>
        /// Set together with sectionComponent in ProcessPostAuthInputs. BuildHTML reads it to pick
        /// the active tab and the form's action and data-source.
        /// </summary>
        SettingsSection currentSection;
        /// <summary>
        /// The section chosen from the query string. BuildHTML initialises it with the page's
        /// session and request, then appends its built HTML inside the form.
        /// </summary>
        AjaxResource sectionComponent;

        /// <summary>
        /// Sections the page can show. ProcessPostAuthInputs maps the query-string keys onto these
        /// members.
        /// </summary>
        private enum SettingsSection
        {
            UsersAndGroups,
            Permissions,
            ActiveDirectory,
            Entra,
            SiteSettings,
            WebHost,
            EmailSettings,
            LAPSDebug,
            Sessions
        }

        public Config() : base()
        {
            // The page is drawn into the shared index.html template. Its body is filled at the end
            // of BuildHTML through the <!--CONTENT--> section.
            base.TemplateName = "index.html";
        }
        
        public override bool Authorized()
        {
            // The base check must pass first. Only then are the two setting flags consulted, and
            // either one alone is enough.
            if (!base.Authorized()) { return false; }

            return UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) || UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSelfService);
        }

        public override void Initialize()
        {
            base.Initialize();

            base.PageTitle = base.Builder.GetLanguageString("pages_Config_Title");
        }


        public override void ProcessPostAuthInputs()
        {
            // Reads section from the query string, URL-decoded and trimmed, with null as the
            // default when it is absent.
            var section = base.Builder.RequestData.GetString("section", null, PostDataType.Query, ExtensionMethods.FilterType.All, ExtensionMethods.FilterFlags.UrlDecode | ExtensionMethods.FilterFlags.Trim);

            // Without EditSettings the requested section is ignored. For example, a self-service
            // user asking for ?section=email still gets the users-and-groups section.
            if (!UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSettings))
            {
                section = "users";
            }

            switch (section)
            {
                case "site":
                    sectionComponent = new SectionSiteSettings();
                    currentSection = SettingsSection.SiteSettings;
                    break;
                case "host":
                    sectionComponent = new SectionHostSettings();
                    currentSection = SettingsSection.WebHost;
                    break;
                case "email":
                    sectionComponent = new SectionEmail();
                    currentSection = SettingsSection.EmailSettings;
                    break;
                case "permissions":
                    sectionComponent = new SectionPermissions();
                    currentSection = SettingsSection.Permissions;
                    break;
                case "lapsdebug":
                    sectionComponent = new SectionLAPSDebug();
                    currentSection = SettingsSection.LAPSDebug;
                    break;
                case "sessions":
                    sectionComponent = new SectionSessions();
                    currentSection = SettingsSection.Sessions;
                    break;
                // A null, empty or unrecognised key also lands here. That makes users and groups
                // the fallback section.
                default:
                    sectionComponent = new SectionUsersAndGroups();
                    currentSection = SettingsSection.UsersAndGroups;
                    break;
            }
        }


        public override void BuildHTML()
        {
            // The same flag that limits sections in ProcessPostAuthInputs. The tabs shown
            // therefore match the sections this user can actually reach.
            bool adminConfigRights = UserObject.Settings.HasFlag(LAPSDB.ActiveDirectory.User.UserSetting.EditSettings);

            // Nothing is appended inside. The navbar is created and disposed on HTMLContent with
            // Settings as the current page.
            using (var mainNav = new MainNavbar(base.Builder.HTMLContent, base.Builder.Session, UserObject, MainNavbar.Pages.Settings))
            {
            }

            //builds settings page
            using (var mc = new Main(base.Builder.HTMLContent, new ComponentAttributes(classes: "container page-container box-shadow")))
            {
                using (var header = new HeaderText(base.Builder.HTMLContent, 1))
                {
                    // The gear icon markup is placed in front of the localised title inside the
                    // level-1 heading.
                    header.Append("<i class=\"la la-gear text-primary\"></i> " + base.Builder.GetLanguageString("pages_Config_Title"));
                }

                // Each tab gets a label, element id, icon and section URL. The last argument marks
                // it active only when it matches currentSection, so exactly one shown tab is
                // flagged active.
                using (var tabContainer = new TabControl(base.Builder.HTMLContent, new ComponentAttributes(id: "sct-tab-control")))
                {
                    tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_UsersAndGroups"), "sct-usersandgroups", LineAwesomeIcon.UsersCog, "config.html?section=users", currentSection == SettingsSection.UsersAndGroups);

                    // Permissions, site, host, email, sessions and debug tabs are listed only for
                    // EditSettings holders.
                    if (adminConfigRights)
                    {
                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_Permissions"), "sct-permissions", LineAwesomeIcon.FingerPrint, "config.html?section=permissions", currentSection == SettingsSection.Permissions);

                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_Settings"), "sct-sitesettings", LineAwesomeIcon.Cog, "config.html?section=site", currentSection == SettingsSection.SiteSettings);
                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_Host"), "sct-hostsettings", LineAwesomeIcon.Globe, "config.html?section=host", currentSection == SettingsSection.WebHost);
                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_Email"), "sct-email", LineAwesomeIcon.Mail, "config.html?section=email", currentSection == SettingsSection.EmailSettings);
                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_Sessions"), "sct-sessions", LineAwesomeIcon.Hdd, "config.html?section=sessions", currentSection == SettingsSection.Sessions);
                        tabContainer.AddAjaxTab(base.Builder.GetLanguageString("pages_Config_Section_LAPSDebug"), "sct-lapsdebug", LineAwesomeIcon.Microchip, "config.html?section=lapsdebug", currentSection == SettingsSection.LAPSDebug);
                    }
                }

                using (var sectionContainer = new Div(base.Builder.HTMLContent, new ComponentAttributes(classes: "pt-4 p-4 loading-container")))
                {
                    using (var form = new Form(base.Builder.HTMLContent, new FormAttributes(id: "settings-form", classes: "settings-form")))
                    {
                        // Autocomplete is switched off for the whole settings form.
                        form.Attributes.AddCustomAttribute("autocomplete", "off");

                        // Action and data-source both repeat the section key the page was
                        // requested with. For example, SiteSettings gives action
                        // config.html?section=site and data-source site.
                        switch (currentSection)
                        {
                            case SettingsSection.UsersAndGroups:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=users");
                                form.Attributes.AddCustomAttribute("data-source", "users");
                                break;
                            case SettingsSection.ActiveDirectory:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=actdir");
                                form.Attributes.AddCustomAttribute("data-source", "actdir");
                                break;
                            case SettingsSection.Entra:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=entra");
                                form.Attributes.AddCustomAttribute("data-source", "entra");
                                break;
                            case SettingsSection.SiteSettings:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=site");
                                form.Attributes.AddCustomAttribute("data-source", "site");
                                break;
                            case SettingsSection.WebHost:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=host");
                                form.Attributes.AddCustomAttribute("data-source", "host");
                                break;
                            case SettingsSection.EmailSettings:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=email");
                                form.Attributes.AddCustomAttribute("data-source", "email");
                                break;
                            case SettingsSection.Permissions:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=permissions");
                                form.Attributes.AddCustomAttribute("data-source", "permissions");
                                break;
                            case SettingsSection.LAPSDebug:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=lapsdebug");
                                form.Attributes.AddCustomAttribute("data-source", "lapsdebug");
                                break;
                            case SettingsSection.Sessions:
                                form.Attributes.AddCustomAttribute("action", "config.html?section=sessions");
                                form.Attributes.AddCustomAttribute("data-source", "sessions");
                                break;
                        }

                         // Called only after autocomplete, action and data-source are set, so the
                         // form is initialised with the section's attributes.
                         form.Initialise();

                        //anti-CSRF
                        using (var csrf = new Input(base.Builder.HTMLContent, Input.InputType.Hidden, base.Builder.Session.GetCSRFToken(), new ComponentAttributes(name: "csrf")))
                        {
                        }

                        // The form carries the session's CSRF token in its hidden csrf input. The
                        // embedded component's own CSRF requirement is switched off before it
                        // builds.
                        using (var settingsContainer = new Div(base.Builder.HTMLContent, new ComponentAttributes(id: "settings-ajax-container")))
                        {
                            sectionComponent.DisableCSRFRequirement();
                            // The component shares this page's session and request data, so it
                            // builds for the same user and query.
                            sectionComponent.InitializeBuilder(base.Builder.Session, base.Builder.RequestData);
                            base.Builder.HTMLContent.Append(sectionComponent.Build());
                        }
                    }
                }
            }

            // Hands all of HTMLContent to the template under the <!--CONTENT--> marker.
            base.AddPageSection("<!--CONTENT-->", base.Builder.HTMLContent.ToString(), true);
        }
    }
}
