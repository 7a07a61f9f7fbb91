/*
 * Renders a settings modal where users with the Configuration role edit the rules that match
 * e-mail addresses to SAML identity providers by regular expression. WriteBody loads the identity
 * providers and the stored rules, then writes a table whose header labels the columns, a hidden
 * row template, and one editable row per stored rule. Each row holds a regex text box, an
 * identity-provider drop-down and a delete button, and an add button follows the table. Authorized
 * gates the whole window, and InitButtons replaces the base submit button with a save button.
 */
#region Using Directives

using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Table;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;
using System;
using System.Collections.Generic;
using LapsUserRole = zentenix.lapsui.db.LAPSDB.ActiveDirectory.User.UserSetting;

#endregion

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
    [DResourceAttr("saml-idp-emailrules-modal.html", 1, 1)]
    internal class IdentityProviderEmailRules : DynamicBootstrapWindowEx
    {
        public IdentityProviderEmailRules() : base("modal-saml-config-idp-email-conf", true) { }

        public override void Initialize()
        {
            base.Initialize();

            // Set after base.Initialize so that base initialization cannot overwrite the localized
            // title.
            Title = Builder.GetLanguageString("samlConfigEmail_Modal_Title");
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            // Fixed form id, so the rendered form can be addressed by its id on the page.
            FormAttributes.ID = "frm-saml-conf-email";
        }

        public override bool Authorized()
        {
            if (!base.Authorized())
                return (false);

            // Bitwise test that needs every bit of the Configuration flag. For example, Settings
            // holding Configuration plus other flags ANDs back to Configuration and passes, while
            // any value lacking those bits is refused.
            if ((UserObject.Settings & LapsUserRole.Configuration) != LapsUserRole.Configuration)
                return (false);

            return (true);
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            Button saveBtn = new Button(null, new ComponentAttributes("btn-confirm-save-perm", "btn-confirm-save-perm"))
            {
                Type = Button.ButtonType.submit,
                Text = Builder.GetLanguageString("button_SaveChanges"),
                Style = Button.ButtonStyle.btn_primary,
                Icon = Icons.LineAwesomeIcon.far_check_square,
            };

            // The submit slot gets a submit-type button, so clicking it submits the form.
            SetButton(ButtonSlot.Submit, saveBtn);
            // Relies on base.InitButtons having filled the Cancel slot already, so this line must
            // stay after the base call.
            Buttons[ButtonSlot.Cancel].Text = Builder.GetLanguageString("action_Cancel");
        }

        protected override void WriteBody()
        {
            // Disposing the using block ends the note element, so the description is written in
            // full before the table starts.
            using (SmallNote sn = new SmallNote(Builder.HTMLContent))
            {
                sn.Append(Builder.GetLanguageString("samlConfig_EmailMatching_Desc"));
            }

            IReadOnlyList<zentenix.lapsui.configuration.SAMLEntities.IdentityProvider> idpList = zentenix.lapsui.configuration.SAML.GetAllIdentityProviders();
            // Maps identity-provider ID to display name, and every drop-down below is built from
            // it. Dictionary.Add throws if two providers share an ID.
            Dictionary<string, string> idpNames = new Dictionary<string, string>();
            foreach (zentenix.lapsui.configuration.SAMLEntities.IdentityProvider idpc in idpList)
            {
                idpNames.Add(idpc.ID, idpc.Name);
            }

            using (Table table = new Table(Builder.HTMLContent, new ComponentAttributes("saml-conf-emt")))
            {
                using (Row header = table.AddHeader())
                {
                    // The cell ids set here are what the inputs' aria-labelledby attributes point
                    // to.
                    header.AddCell(Builder.GetLanguageString("samlConfig_EmailMatching_h_RegexRule"), new ComponentAttributes("saml-conf-emt-regex", null, "emtcolregex"));
                    header.AddCell(Builder.GetLanguageString("samlConfig_EmailMatching_h_IdP"), new ComponentAttributes("saml-conf-emt-idp", null, "emtcolidp"));
                    header.AddCell("&nbsp;", new ComponentAttributes(null, null, "emtcolctrl"));
                }

                // Keys are regex patterns and values are identity-provider IDs, so each pattern
                // can map to only one provider.
                IReadOnlyDictionary<string, string> emailRules = zentenix.lapsui.configuration.SAML.GetIdPMatchingRules();

                // Hidden template row with the d-none class. Its fields are disabled, and HTML
                // forms leave disabled fields out of a submission, so the template adds no entry
                // to the posted arrays.
                using (Row item = table.AddRow(new ComponentAttributes("saml-conf-emt-row-template", null, "d-none")))
                {
                    using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolregex")))
                    {
                        tc.Initialise();

                        // The trailing [] in the field names makes each row post one value into
                        // parallel arrays, so the nth regex pairs with the nth provider selection.
                        using (Input inp = new Input(Builder.HTMLContent, Input.InputType.text, new ComponentAttributes(null, "saml-conf-emt-rx[]")))
                        {
                            inp.Attributes.AddCustomAttribute("aria-labelledby", "saml-conf-emt-regex");
                            inp.Value = "";
                            inp.Disabled();
                        }
                    }

                    using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolidp")))
                    {
                        tc.Initialise();

                        using (Select sel = new Select(Builder.HTMLContent, new ComponentAttributes(null, "saml-conf-emt-idp[]")))
                        {
                            sel.Disabled();

                            // Lists every provider with none preselected.
                            foreach (KeyValuePair<string, string> idp in idpNames)
                                sel.AddItem(idp.Key, idp.Value, false, false);
                        }
                    }

                    using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolctrl")))
                    {
                        tc.Initialise();

                        using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, "saml-conf-emt-del")))
                        {
                            btn.Type = Button.ButtonType.button;
                            btn.Icon = Icons.LineAwesomeIcon.fas_trash;
                            btn.Style = Button.ButtonStyle.btn_danger;
                            // The label sits in an sr-only span, so sighted users see only the
                            // trash icon while screen readers still read the localized delete
                            // text.
                            btn.Text = "<span class=\"sr-only\">" + Builder.GetLanguageString("button_Delete") + "</span>";
                        }
                    }
                }

                // One editable row per stored rule, with the same cell layout and field names as
                // the template.
                foreach (KeyValuePair<string, string> rule in emailRules)
                {
                    using (Row item = new Row(Builder.HTMLContent))
                    {
                        using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolregex")))
                        {
                            tc.Initialise();

                            using (Input inp = new Input(Builder.HTMLContent, Input.InputType.text, new ComponentAttributes(null, "saml-conf-emt-rx[]")))
                            {
                                inp.Attributes.AddCustomAttribute("aria-labelledby", "saml-conf-emt-regex");
                                // Pre-fills the text box with the stored regex pattern.
                                inp.Value = rule.Key;
                            }
                        }

                        using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolidp")))
                        {
                            tc.Initialise();

                            using (Select sel = new Select(Builder.HTMLContent, new ComponentAttributes(null, "saml-conf-emt-idp[]")))
                            {
                                foreach (KeyValuePair<string, string> idp in idpNames)
                                {
                                    // Preselects the option whose ID equals the rule's provider
                                    // ID, ignoring case. For example, with a rule value of
                                    // "IDP-A", an option with ID "idp-a" is selected. If the ID
                                    // matches no listed provider, nothing is marked selected.
                                    sel.AddItem(idp.Key, idp.Value, string.Equals(idp.Key, rule.Value, StringComparison.OrdinalIgnoreCase), false);
                                }
                            }
                        }

                        using (Cell tc = item.InitialiseCell(new ComponentAttributes(null, null, "emtcolctrl")))
                        {
                            tc.Initialise();

                            using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes(null, null, "saml-conf-emt-del")))
                            {
                                btn.Type = Button.ButtonType.button;
                                btn.Icon = Icons.LineAwesomeIcon.fas_trash;
                                btn.Style = Button.ButtonStyle.btn_danger;
                                btn.Text = "<span class=\"sr-only\">" + Builder.GetLanguageString("button_Delete") + "</span>";
                            }
                        }
                    }
                }
            }

            using (Div reAlign = new Div(Builder.HTMLContent, new ComponentAttributes(null, null, "text-right")))
            {
                // Add button placed under the table and aligned right by its wrapping div. It is a
                // plain button type, so clicking it does not submit the form.
                using (Button btn = new Button(Builder.HTMLContent, new ComponentAttributes("saml-conf-emt-add")))
                {
                    btn.Type = Button.ButtonType.button;
                    btn.Icon = Icons.LineAwesomeIcon.fas_plus;
                    btn.Style = Button.ButtonStyle.btn_danger;
                    btn.Text = Builder.GetLanguageString("button_AddMatchingRule");
                }
            }
        }
    }
}
