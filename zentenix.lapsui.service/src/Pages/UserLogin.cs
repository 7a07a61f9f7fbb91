/*
 * Builds the login page into a StringBuilder and places it in the CONTENT section of the
 * index.html template. Three sign-in options are decided from configuration: a local username and
 * password form, a WIA button and a SAML form. If all three are switched off, the local form is
 * forced on so the page always offers a way in. Inside the local form, the cached domain list
 * decides between a domain dropdown (more than one domain), a hidden domain field (exactly one) or
 * no domain field (none). "Or" dividers are written only between options that actually render, in
 * the fixed order local, WIA, SAML.
 */
using zentenix.activedirectory;
using zentenix.http;
using zentenix.http.Components;
using zentenix.http.Components.Bootstrap;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using zentenix.lapsui.configuration;
using SAMLEntities = zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.service.SpecComponents;
using System.Collections.Generic;
using System.Text;

namespace zentenix.lapsui.service.Pages
{
    /// <summary>
    /// The User Login page shows the users a form to prompt for User ID and password in order
    /// to login to the web application.
    /// </summary>
    /// <remarks>
    /// Initialises a new User Login page.
    /// </remarks>
    internal class UserLogin() : TemplatePage("index.html")
    {
        /// <summary>
        /// Base initialisation runs first, then RequiresLoggedInUser is cleared so anonymous
        /// visitors can reach the page; the title is read from the application's own language
        /// strings (isUserString: false), not user-defined ones.
        /// </summary>
        public override void Initialize()
        {
            // Run base code
            base.Initialize();

            // Set RequiresLoggedInUser to false
            RequiresLoggedInUser = false;

            // Set page title
            PageTitle = Builder.GetLanguageString("pages_Login_Title", isUserString: false);
        }

        /// <summary>
        /// Always returns true, so no permission check can keep any visitor away from the login
        /// page itself.
        /// </summary>
        public override bool Authorized() => true;

        /// <summary>
        /// Builds the HTML to be loaded into the template.
        /// </summary>
        public override void BuildHTML()
        {
            // Create a string builder to handle the page
            StringBuilder html = new();

            // The finally block adds whatever HTML was built so far to the template even if
            // building throws partway through; the exception itself still propagates to the
            // caller.
            try
            {
                // Add Navbar
                using (new MainNavbar(html, null, null))
                {
                }

                // Add Main page section
                using (var main = new Main(html, new ComponentAttributes(cssclasses: "login-prompt")))
                {
                    // Open "login-container" div
                    using (var divContainer = new Div(html, new ComponentAttributes(cssclasses: "login-container box-shadow")))
                    {
                        // Add Login header
                        using (var header = new HeaderText(html, 2))
                        {
                            // The null-forgiving operator only quiets the compiler's nullable
                            // warning; it adds no runtime check for a missing language string.
                            header.Append(Builder.GetLanguageString("login_Title", isUserString: false)!);
                        }

                        // Append a horiz rule
                        divContainer.AppendHorizRule();

                        // Express local login bool
                        bool localLogin = true;
                        // The local form starts enabled and is hidden only when ShowLoginForm is
                        // false; the fallback further down can turn it back on.
                        if (!Security.ShowLoginForm)
                        {
                            localLogin = false;
                        }

                        // Express WIA login bool
                        bool wiaLogin = true;
                        // WIA follows the same pattern, driven by ShowWIALoginOption, and has no
                        // fallback of its own.
                        if (!Security.ShowWIALoginOption)
                        {
                            wiaLogin = false;
                        }

                        // Express SAML login bool
                        bool samlLogin = true;
                        // SAML needs both an operating mode other than Disabled and at least one
                        // identity provider; either one missing hides the option.
                        if (SAML.OperatingMode == SAML.SAMLOperatingMode.Disabled || SAML.IdentityProviderCount == 0)
                        {
                            samlLogin = false;
                        }

                        // Check whether no options are enabled and enforce local login if so
                        if (!localLogin && !wiaLogin && !samlLogin)
                        {
                            // Fallback for a configuration that disables everything: for example
                            // ShowLoginForm false, ShowWIALoginOption false and SAML Disabled
                            // would leave no option, so the local form is shown anyway.
                            localLogin = true;
                        }

                        // Check if local login is enabled
                        if (localLogin)
                        {
                            // Add login form
                            using (var form = new Form(html, new FormAttributes("login-form")))
                            {
                                // Initialise form
                                form.Initialise();

                                // Open form group
                                using (new FormGroup(html))
                                {
                                    // Add Username label
                                    using (var siusernameLabel = new Label(html, "siusername"))
                                    {
                                        siusernameLabel.Required();
                                        siusernameLabel.Append(Builder.GetLanguageString("label_Username", isUserString: false)!);
                                    }

                                    // Add username input
                                    using (var siusername = Input.Text(html, new ComponentAttributes("siusername", "siusername")))
                                    {
                                        // Set attributes
                                        siusername.Attributes.AddCustomAttribute("autocapitalize", "off");
                                        // Username autocomplete and autocapitalize off let
                                        // browsers and password managers fill the stored user name
                                        // without changing its case on mobile keyboards.
                                        siusername.Autocomplete = AutoCompleteValues.Username;
                                        siusername.Required();
                                    }
                                }

                                // Add Password label
                                using (var sipasswordLabel = new Label(html, "sipassword", new ComponentAttributes(cssclasses: "sipassword-label")))
                                {
                                    sipasswordLabel.Required();
                                    sipasswordLabel.Append(Builder.GetLanguageString("label_Password", isUserString: false)!);
                                }

                                // Open input-group for the password
                                using (new Div(html, new ComponentAttributes(cssclasses: "form-group input-group w-auto mt-2")))
                                {
                                    // Add Password input
                                    using (var sipassword = Input.Password(html, new ComponentAttributes("sipassword", "sipassword")))
                                    {
                                        // Set type and attributes
                                        // Autocomplete = "current-password"
                                        sipassword.Autocomplete = AutoCompleteValues.CurrentPassword;
                                        // The current-password autocomplete value tells browsers
                                        // to offer the stored password for this site rather than
                                        // suggest a newly generated one.
                                        sipassword.Required();
                                    }

                                    // Open append in input-group
                                    using (new Div(html, new ComponentAttributes(cssclasses: "input-group-append")))
                                    {
                                        // Add show buttton to input-group
                                        using (var showBtn = new Button(html, new ComponentAttributes(cssclasses: "show-password-toggle small-width icon-only")))
                                        {
                                            // The toggle carries only the eye icon and no text,
                                            // matching its icon-only class.
                                            showBtn.Icon = LineAwesomeIcon.Eye_SolidIcon;
                                        }
                                    }
                                }

                                // Get domains via AD
                                IReadOnlyList<DomainInfo> domains = DomainInfo.GetCachedDomains(ActiveDirectory.DomainUserQueryConfig(), ActiveDirectory.EnableMultiForestAuthentication, false);

                                // Check if more than one
                                if (domains.Count > 1)
                                {
                                    // Add Domains dropdown
                                    using (new FormGroup(html))
                                    {
                                        // Create Domain label
                                        using (var sidomainLabel = new Label(html, "sidomain"))
                                        {
                                            // The label's for value matches the select's id
                                            // sidomain, which is also the name the hidden
                                            // single-domain field uses below, so the submitted
                                            // form carries sidomain in both layouts.
                                            sidomainLabel.Required();
                                            sidomainLabel.Append(Builder.GetLanguageString("pages_Login_LogonTo", isUserString: false)!);
                                        }

                                        // Create Select control for domains
                                        using (var select = new Select(html, new ComponentAttributes("sidomain", "sidomain")))
                                        {
                                            // Add domains
                                            string defaultDomain = Security.DefaultLoginDomain;

                                            // Each domain's Name is used as both the option value
                                            // and its display text, in the order returned by the
                                            // cache.
                                            foreach (DomainInfo domain in domains)
                                            {
                                                // Set whether domain is selected
                                                bool selected = false;
                                                // The comparison is case-insensitive (third argument
                                                // true): with default domain "CORP" and domains
                                                // "corp" and "lab", "corp" is pre-selected. A blank
                                                // default selects nothing, leaving the browser to
                                                // show the first option.
                                                if (!string.IsNullOrWhiteSpace(defaultDomain) && string.Compare(domain.Name, defaultDomain, true) == 0)
                                                {
                                                    selected = true;
                                                }

                                                // Add item to select
                                                select.AddItem(domain.Name, domain.Name, selected);
                                            }
                                        }
                                    }
                                }
                                else if (domains.Count == 1)
                                {
                                    // Add Domains hidden control
                                    using (var select = new Input(html, Input.InputType.Hidden, new ComponentAttributes("sidomain", "sidomain")))
                                    {
                                        // Add the single domain
                                        select.Value = domains[0].Name;
                                    }
                                }

                                // This check sits inside the local form, so the no-users warning
                                // appears only when the local form is rendered; it is shown when
                                // the database counts zero groups and zero explicitly listed
                                // users.
                                if (LAPSDB.ActiveDirectory.User.CountGroupsAndExplicitUsers() == 0)
                                {

                                    // Display a warning and suggested answer of "create the first local user account."
                                    using (var card = new Card(html))
                                    {
                                        // Danger background with white text makes the card stand
                                        // out as an error rather than a hint; title and
                                        // description come from the application's language
                                        // strings.
                                        card.BackgroundColour = BootstrapColour.Danger;
                                        card.ForegroundColour = BootstrapColour.White;
                                        card.Title = Builder.GetLanguageString("pages_Login_NoUsers_Title", isUserString: false);
                                        card.AddParagraph(Builder.GetLanguageString("pages_Login_NoUsers_Desc", isUserString: false));
                                    }
                                }

                                // Add login button
                                using (var button = new Button(html, new ComponentAttributes("si-submit", null, "btn-login mt-4")))
                                {
                                    // Submit button for the local form, with id si-submit and an
                                    // extra mt-4 margin to separate it from the fields or the
                                    // warning card above.
                                    button.Type = Button.ButtonType.Submit;
                                    button.Style = Button.ButtonStyle.Primary;
                                    button.Icon = LineAwesomeIcon.Sign_In_AlternateSolidIcon;
                                    button.Text = Builder.GetLanguageString("label_Login", isUserString: false);
                                }
                            }
                        }

                        // Add WIA option
                        if (wiaLogin)
                        {
                            // Append OR divider if needed
                            if (localLogin)
                            {
                                // The divider is written only when the local form precedes the WIA
                                // option, so a WIA-only page does not start with a stray "Or".
                                using (var divider = new Div(html, new ComponentAttributes(cssclasses: "hr-with-text")))
                                {
                                    // The translated "Or" text is wrapped in a span inside the
                                    // hr-with-text div.
                                    divider.AppendFormat("<span>{0}</span>", Builder.GetLanguageString("label_Or", isUserString: false));
                                }
                            }

                            // Add WIA login form
                            using (var wiaForm = new Form(html))
                            {
                                // Initialise form
                                wiaForm.Initialise();

                                // The WIA form holds no fields, only this submit button; it is
                                // created with id si-wia and "wia" in the second attribute
                                // position, the position that carries the field name on the
                                // username and password inputs.
                                using (var button = new Button(html, new ComponentAttributes("si-wia", "wia", cssclasses: "btn-login")))
                                {
                                    button.Type = Button.ButtonType.Submit;
                                    button.Style = Button.ButtonStyle.Success;
                                    button.Icon = LineAwesomeIcon.UmbrellaSolidIcon;
                                    button.Text = Builder.GetLanguageString("login_UseWIA", isUserString: false);
                                }
                            }
                        }

                        // Add SAML option
                        if (samlLogin)
                        {
                            // Append OR divider if needed
                            if (localLogin | wiaLogin)
                            {
                                // Non-short-circuit | on two bools gives the same result as ||;
                                // the divider appears whenever either earlier option was rendered
                                // before SAML.
                                using (var divider = new Div(html, new ComponentAttributes(cssclasses: "hr-with-text")))
                                {
                                    divider.AppendFormat("<span>{0}</span>", Builder.GetLanguageString("label_Or", isUserString: false));
                                }
                            }

                            // Add SAML login form
                            using (var samlForm = new Form(html, new FormAttributes("si-saml")))
                            {
                                // Set method
                                samlForm.Method = Form.PostMethod.Post;

                                // Initialise form
                                samlForm.Initialise();

                                // Need to set a hidden "saml" value for the server to know we're attempting SAML login
                                using (var input = new Input(html, Input.InputType.Hidden, new ComponentAttributes(name: "saml")))
                                {
                                    input.Value = "1";
                                }

                                // If in IdP selection mode, need a value to determine whether to pass in the query string, header or cookie
                                if (SAML.IdentityProviderCount > 1 && SAML.IdPSelectionMethod != SAMLEntities.IdPSelectionMethodValue.Auto)
                                {
                                    // The idpmode field is written only when there is more than
                                    // one identity provider and the selection method is not Auto;
                                    // with a single provider or Auto selection the form carries
                                    // only the saml flag.
                                    using (var input = new Input(html, Input.InputType.Hidden, new ComponentAttributes("si-idpmode", "idpmode")))
                                    {
                                        // The enum is sent as its underlying integer, so a
                                        // selection method whose value is 2 is posted as the
                                        // string "2".
                                        input.Value = ((int)SAML.IdPSelectionMethod).ToString();
                                    }
                                }

                                // Submit button for the SAML form, with id si-saml-submit and no
                                // name, so only the hidden saml and optional idpmode values
                                // identify the request.
                                using (var button = new Button(html, new ComponentAttributes("si-saml-submit", null, cssclasses: "btn-login")))
                                {
                                    // Add properties and render HTML
                                    button.Type = Button.ButtonType.Submit;
                                    button.Style = Button.ButtonStyle.Success;
                                    button.Icon = LineAwesomeIcon.User_Shield_SolidIcon;
                                    button.Text = Builder.GetLanguageString("login_UseSAML", isUserString: false);
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                // Add final html to document template
                AddPageSection("<!--CONTENT-->", html.ToString(), true);
            }
        }
    }
}
