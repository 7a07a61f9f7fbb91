/*
 * Renders a modal form, open to users who aren't logged in, listing each available SAML identity
 * provider as a button named idpid whose value is the provider's ID. Two hidden fields, saml and
 * idpmode, are both fixed at 1 and are sent with whichever button submits the form.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;

using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
    [DResourceAttr("saml-idp-select-modal.html", 1, 1)]
    class SAMLSelectIdPModal : DynamicBootstrapWindowEx
    {
        public SAMLSelectIdPModal() : base("modal-saml-idp-select", false)
        { }

        public override void Initialize()
        {
            base.Initialize();

            this.Title = this.Builder.GetLanguageString("samlConfig_IdPSelect_Modal_Title");
            this.RequiresLoggedInUser = false;
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            this.FormAttributes.ID = "frm-saml-idp-select";
            this.FormAttributes.Method = zentenix.http.Components.Forms.Form.PostMethod.Plain;
        }

        /// <summary>
        /// Adds no check of its own; the base result stands.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }

            return true;
        }

        protected override void InitButtons()
        {
            base.InitButtons();
        }

        protected override void WriteBody()
        {
            using (Div upperDiv = new Div(this.Builder.HTMLContent, new ComponentAttributes("idpselector", null, "idpselector")))
            {
                using (Input samlIndicator = new Input(this.Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "saml")))
                {
                    samlIndicator.Value = "1";
                }
                using (Input idpModeIndicator = new Input(this.Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "idpmode")))
                {
                    idpModeIndicator.Value = 1.ToString();
                }

                // One button per provider, in the order GetAvailableIdentityProviders returns
                // them; an empty result leaves only the two hidden fields.
                foreach (zentenix.lapsui.configuration.SAML.IdentityProviderInfo IdP in zentenix.lapsui.configuration.SAML.GetAvailableIdentityProviders())
                {
                    using (Button idpSelect = new Button(this.Builder.HTMLContent, new ComponentAttributes(null, "idpid", "idpselector-item")))
                    {
                        idpSelect.Type = Button.ButtonType.Clickable;
                        idpSelect.Value = IdP.ID;
                        // Type and Value are set before Initialise; the name and description spans
                        // are appended after it, inside the button's using block.
                        idpSelect.Initialise();

                        using (Span idpName = new Span(this.Builder.HTMLContent, new ComponentAttributes(null, null, "idpname")))
                        {
                            idpName.Append(IdP.Name);
                        }

                        using (Span idpDesc = new Span(this.Builder.HTMLContent, new ComponentAttributes(null, null, "idpdesc")))
                        {
                            idpDesc.Append(IdP.Description);
                        }
                    }
                }
            }
        }
    }
}
