/*
 * Builds an HTML form that sends a SAML message to an identity provider by HTTP POST: a login
 * request, or a logout request when forLoginProcess is false. The constructor fixes the provider
 * ID, email and mode. BuildHTML then looks up the provider and picks the first HTTP-POST endpoint
 * of the matching service list. It asks SAMLHandler for the XML and writes it Base64-encoded into
 * a hidden SAMLRequest field, followed by a submit button. Each failure writes a plain message
 * instead of the form, and the collected markup always lands in the content placeholder.
 */
using zentenix.http.Components.Forms;
using zentenix.http.Components.Layout;
using zentenix.http.Components;
using zentenix.log;
using zentenix.resourcemanager;
using System;
using System.Linq;
using lapsconfig = zentenix.lapsui.configuration;
using zentenix.lapsui.service.WebRequestHandler.Login;

namespace zentenix.lapsui.service.Pages
{
    internal class SAMLPostPage : TemplatePage
    {
        private string IdPID;
        /// <summary>
        /// Set only on the login path, once SAMLHandler returns a non-empty request. It stays null
        /// for logout pages or when generation fails, so read it after BuildHTML.
        /// </summary>
        public string AuthnRequestId { get; private set; }
        private string Email;
        private bool ForLoginProcess = true;

        public SAMLPostPage(string idP, string email, bool forLoginProcess) : base()
        {
            TemplateName = "index.html";
            IdPID = idP;
            Email = email;
            ForLoginProcess = forLoginProcess;
        }

        public override void Initialize()
        {
            base.Initialize();
            // The page needs neither a CSRF token nor a logged-in user, and Authorized below
            // admits every request, so it can be shown before login.
            RequiresCSRF = false;
            RequiresLoggedInUser = false;
            PageTitle = Builder.GetLanguageString("pages_SAMLForm_Title");
        }

        public override bool Authorized()
        {
            return true;
        }
        
        public override void BuildHTML()
        {
            var html = new System.Text.StringBuilder();

            try
            {
                using (var wrapper = new Main(html, new ComponentAttributes(default, default, "container page-container box-shadow")))
                {
                    // The provider is looked up by ID alone. A missing provider, or one without an
                    // entity descriptor, ends the build with a message.
                    var idp = lapsconfig.SAML.GetIdentityProvider(IdPID, email: default);

                    if (idp == default(lapsconfig.SAMLEntities.IdentityProvider) || !idp.EntityDescriptorIsDefined())
                    {
                        html.Append("No valid Identity Provider found.");
                        Log.Write("No valid IdP found with ID {0}.", LogCat.Debug, IdPID);
                        return;
                    }

                    string samlUrl = null;

                    if (ForLoginProcess)
                    {
                        var ed = idp.GetEntityDescriptor();

                        // The single sign-on services are scanned, and the first one whose binding
                        // matches the HTTP-POST binding URI, case-insensitively, supplies the form
                        // action. For example, with a Redirect service listed before a POST one,
                        // the POST service's location is used.
                        if (ed.IdPSsoDescriptor.SingleSignOnServices != null && ed.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
                        {
                            foreach (var ssos in ed.IdPSsoDescriptor.SingleSignOnServices)
                            {
                                if (string.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", ssos.Binding.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    samlUrl = ssos.Location.ToString();
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        var ed = idp.GetEntityDescriptor();

                        // The logout path runs the same first-match scan over the single logout
                        // services.
                        if (ed.IdPSsoDescriptor.SingleLogoutServices != null && ed.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
                        {
                            foreach (var ssos in ed.IdPSsoDescriptor.SingleLogoutServices)
                            {
                                if (string.Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", ssos.Binding.ToString(), StringComparison.OrdinalIgnoreCase))
                                {
                                    samlUrl = ssos.Location.ToString();
                                    break;
                                }
                            }
                        }
                    }

                    // This covers both an empty or null service list and a list with no HTTP-POST
                    // binding.
                    if (string.IsNullOrWhiteSpace(samlUrl))
                    {
                        html.Append("No valid Single Sign-on/Logout Service endpoint found.");
                        Log.Write("No valid Single Sign-on/Logout Service endpoint found for IdP with ID {0}.", LogCat.Debug, IdPID);
                        return;
                    }

                    // The form posts straight to the provider's endpoint and is tagged
                    // "autosubmit". A return inside it leaves through this using and the enclosing
                    // one, so both are disposed before the finally runs.
                    using (var form = new Form(html, new FormAttributes(Form.PostMethod.Post, default, default, samlUrl, "autosubmit")))
                    {
                        form.Initialise();
                        string samlXml = string.Empty;

                        if (ForLoginProcess)
                        {
                            var samlData = SAMLHandler.GetSAMLPOSTXml(IdPID, Email);

                            // A null result or blank XML stops with a failure message.
                            // AuthnRequestId is recorded only together with usable XML.
                            if (samlData != null && !string.IsNullOrWhiteSpace(samlData.Value))
                            {
                                AuthnRequestId = samlData.Id;
                                samlXml = samlData.Value;
                            }
                            else
                            {
                                html.Append("Failed to generate SAML Request.");
                                Log.Write("Failed to generate SAML Request for IdP with ID {0}.", LogCat.Debug, IdPID);
                                return;
                            }
                        }
                        else
                        {
                            samlXml = SAMLHandler.GetSAMLLogoutXmlForPOST(IdPID, Email);
                        }

                        using (var hidInput = new Input(html, Input.InputType.hidden, new ComponentAttributes(default, "SAMLRequest")))
                        {
                            // The field value is the UTF-8 bytes of the XML in Base64, the form
                            // the SAML HTTP-POST binding carries.
                            hidInput.Value = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(samlXml));
                        }

                        using (var div = new Div(html, new ComponentAttributes(default, default, "d-flex flex-column justify-content-center align-items-center mt-5")))
                        {
                            using (var login = new Button(html))
                            {
                                login.Type = Button.ButtonType.Submit;
                                login.Icon = zentenix.http.Components.Icons.LineAwesomeIcon.LongArrowAltRight;
                                login.Style = Button.ButtonStyle.Primary;
                                login.Size = Button.ButtonSize.Large;

                                // Only the button label differs between login and logout.
                                if (ForLoginProcess)
                                {
                                    login.Text = Builder.GetLanguageString("label_Login");
                                }
                                else
                                {
                                    login.Text = Builder.GetLanguageString("navigation_Menu_Logout");
                                }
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
