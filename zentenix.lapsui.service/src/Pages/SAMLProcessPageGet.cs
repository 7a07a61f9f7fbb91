/*
 * Holds two pages shown to a logged-in user after the SAML process, one registered as
 * saml-get.html and one as saml-post.html. Both render the same markup: a heading, a description
 * and a Continue button, inside a form tagged "autosubmit" that submits by GET to the site root.
 * Their authorisation accepts only a logged-in session with a loaded user object and refuses
 * everything else. Each page fills only the template's content placeholder, leaving the other
 * placeholders to TemplatePage.Build.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.Components;
using zentenix.resourcemanager;
using System;
using zentenix.http;

namespace zentenix.lapsui.service.Pages
{
    [zentenix.resourcemanager.DResourceAttr("saml-get.html", 1, 1)]
    internal class SAMLProcessPageGet : TemplatePage
    {
        public SAMLProcessPageGet() : base()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            // CSRF is turned off, so the page renders without requiring a token.
            RequiresCSRF = false;
            PageTitle = Builder.GetLanguageString("pages_SAMLForm_Title");
        }

        public override bool Authorized()
        {
            // Three conditions must all hold: a user loaded by SetSession, a session, and the
            // logged-in flag. If any one is missing, the page is refused.
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                return false;
            }

            return true;
        }

        public override void BuildHTML()
        {
            var html = new System.Text.StringBuilder();

            try
            {
                using (var wrapper = new Main(html, new ComponentAttributes(default, default, "container page-container box-shadow")))
                {
                    // The form sends a GET to "/" with the remaining attributes left at their
                    // defaults, so submitting it navigates to the site root.
                    using (var form = new Form(html, new FormAttributes(Form.PostMethod.Get, default, default, "/", "autosubmit")))
                    {
                        form.Initialise();

                        using (var div = new Div(html, new ComponentAttributes(default, default, "d-flex flex-column justify-content-center align-items-center mt-5")))
                        {
                            // A level-2 heading carries the title and a level-4 heading the
                            // description, both from language strings.
                            using (var header = new HeaderText(html, 2))
                            {
                                header.Append(Builder.GetLanguageString("saml_PostLogin_Redirect"));
                            }
                            using (var text = new HeaderText(html, 4))
                            {
                                text.Append(Builder.GetLanguageString("saml_PostLogin_Redirect_Desc"));
                            }
                            using (var login = new Button(html))
                            {
                                login.Type = Button.ButtonType.Submit;
                                login.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.LongArrowAltRight;
                                login.Style = Button.ButtonStyle.Primary;
                                login.Size = Button.ButtonSize.Large;
                                login.Text = Builder.GetLanguageString("label_Continue");
                            }
                        }
                    }
                }
            }
            finally
            {
                // This is in finally so the content section is filled even if a component throws
                // while rendering.
                AddPageSection("<!--CONTENT-->", html.ToString());
            }
        }
    }

    /// <summary>
    /// Behaves the same as SAMLProcessPageGet and differs only in resource name. Any change to one
    /// page's markup or authorisation must be repeated in the other to keep them alike.
    /// </summary>
    [zentenix.resourcemanager.DResourceAttr("saml-post.html", 1, 1)]
    internal class SAMLProcessPagePost : TemplatePage
    {
        public SAMLProcessPagePost() : base()
        {
            TemplateName = "index.html";
        }

        public override void Initialize()
        {
            base.Initialize();
            RequiresCSRF = false;
            PageTitle = Builder.GetLanguageString("pages_SAMLForm_Title");
        }

        public override bool Authorized()
        {
            // Same check as the GET page: the user object, the session and the logged-in flag are
            // all required.
            if (UserObject == null || Builder.Session == null || !Builder.Session.LoggedIn)
            {
                return false;
            }

            return true;
        }

        public override void BuildHTML()
        {
            var html = new System.Text.StringBuilder();

            try
            {
                using (var wrapper = new Main(html, new ComponentAttributes(default, default, "container page-container box-shadow")))
                {
                    // Although this is registered as the post page, its form also submits by GET
                    // to the site root.
                    using (var form = new Form(html, new FormAttributes(Form.PostMethod.Get, default, default, "/", "autosubmit")))
                    {
                        form.Initialise();

                        using (var div = new Div(html, new ComponentAttributes(default, default, "d-flex flex-column justify-content-center align-items-center mt-5")))
                        {
                            using (var header = new HeaderText(html, 2))
                            {
                                header.Append(Builder.GetLanguageString("saml_PostLogin_Redirect"));
                            }
                            using (var text = new HeaderText(html, 4))
                            {
                                text.Append(Builder.GetLanguageString("saml_PostLogin_Redirect_Desc"));
                            }
                            using (var login = new Button(html))
                            {
                                login.Type = Button.ButtonType.Submit;
                                login.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.LongArrowAltRight;
                                login.Style = Button.ButtonStyle.Primary;
                                login.Size = Button.ButtonSize.Large;
                                login.Text = Builder.GetLanguageString("label_Continue");
                            }
                        }
                    }
                }
            }
            finally
            {
                AddPageSection("<!--CONTENT-->", html.ToString());
            }
        }
    }
}
