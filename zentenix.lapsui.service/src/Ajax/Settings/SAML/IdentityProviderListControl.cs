/*
 * Renders the SAML settings fragment that lists every configured identity provider as a
 * collapsible Bootstrap panel, each holding its own edit form. Access needs the base check plus
 * the user's EditSettings flag, and the form-posted "includenew" flag decides whether a blank
 * provider form is added at the end. BuildHTML numbers the providers from 1 and passes that index
 * to writeIdPSection, which calls the section writers in a fixed order. Each section writer
 * appends markup straight to Builder.HTMLContent, so the order of calls is the order of the fields
 * on the page. Element ids carry the index, so they are unique on the page, while field names stay
 * the same for every provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.http.Request;
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Table;
using zentenix.http.Components.Icons;
using zentenix.http.Components.Layout;
using static zentenix.http.Components.Layout.Flex;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.lapsui.service;
using zentenix.resourcemanager;
using System.Runtime.CompilerServices;
using ITfoxtec.Identity.Saml2.Schemas;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using zentenix.system;
using ITfoxtec.Identity.Saml2;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
    [DResourceAttr("saml-idp-list-control.html", 1, 1)]
    class IdentityProviderListControl : AjaxResource
    {
        /// <summary>
        /// Set from the "includenew" form value in ProcessPostAuthInputs and read only by
        /// BuildHTML. When true, BuildHTML appends an empty provider form after the existing ones
        /// and leaves out the "no providers defined" message.
        /// </summary>
        private bool includeNewEmpty;

        /// <summary>
        /// The base check runs first, so a request that fails it is refused before UserObject is
        /// read. The settings test is a bitwise mask: the EditSettings bit must be set, and any
        /// other bits the user holds do not matter.
        /// </summary>
        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }
            if ((UserObject.Settings & LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) != LAPSDB.ActiveDirectory.User.UserSetting.EditSettings) { return false; }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            // Read from form post data only, with false as the default. A missing or unparsable
            // value therefore gives the plain list with no blank form.
            includeNewEmpty = Builder.RequestData.GetBoolean("includenew", false, zentenix.http.Request.PostDataType.Form);
        }

        /// <summary>
        /// Writes one labelled input inside a form group. The id is the name plus the provider
        /// index, so "idp-name" at index 2 becomes "idp-name-2". The name and the class stay the
        /// bare name, so the same field on every provider shares them. A required field gets the
        /// required marker on both label and input, and it is never made read-only: the readOnly
        /// flag is only checked in the else branch. The note is appended unescaped, so callers may
        /// pass HTML, as writeMetaDataSection does.
        /// </summary>
        private void createFormItem(string name, int currentIndex, string stringName, string value, bool required, Input.InputType type = Input.InputType.Text, string? note = null, bool readOnly = false)
        {
            var id = name + "-" + currentIndex;
            using (FormGroup group = new FormGroup(Builder.HTMLContent))
            {
                using (Label label = new Label(Builder.HTMLContent, id))
                {
                    label.Append(Builder.GetLanguageString(stringName));
                    if (required) { label.Required(); }
                }
                using (Input input = new Input(Builder.HTMLContent, type, new zentenix.http.Components.ComponentAttributes(id, name, name)))
                {
                    input.Value = value;
                    if (required) { input.Required(); }
                    else if (readOnly) { input.ReadOnly(); }
                }
                // An empty or whitespace-only note writes no note div at all, so fields without a
                // note have no empty placeholder.
                if (!string.IsNullOrWhiteSpace(note))
                {
                    using (Div noteDiv = new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "form-group-note text-right" })))
                    {
                        noteDiv.Append(note);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the clickable header of one provider panel. Its href and aria-controls, "#idp-N"
        /// and "idp-N", point at the collapse div that writeIdPSection gives the id "idp-N" for the
        /// same index, so the two must be built from the same currentIndex.
        /// </summary>
        private void writeIdPHeader(IdentityProvider idp, int currentIndex)
        {
            // A deferred div: all custom attributes are added first and Initialise is called after
            // them, the same order used for every deferred div in this file.
            using (DivDeferred itemDiv = new DivDeferred(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] {"idpitemheader" })))
            {
                itemDiv.Attributes.AddCustomAttribute("data-toggle", "collapse");
                itemDiv.Attributes.AddCustomAttribute("href", string.Format("#idp-{0}", currentIndex));
                itemDiv.Attributes.AddCustomAttribute("role", "button");
                itemDiv.Attributes.AddCustomAttribute("aria-expanded", "false");
                itemDiv.Attributes.AddCustomAttribute("aria-controls", string.Format("idp-{0}", currentIndex));
                itemDiv.Initialise();
                using (Div divHeadings = new Div(Builder.HTMLContent))
                {
                    using (HeaderText header = new HeaderText(Builder.HTMLContent, 2))
                    {
                        // A provider with no usable name shows the localised "unnamed" text inside
                        // escaped angle brackets, so the header is never blank. Both branches lead
                        // with the display order in brackets, for example "[3] Corporate IdP".
                        if (string.IsNullOrWhiteSpace(idp.Name))
                        {
                            header.Append(string.Format("<span class=\"idppriority\">[{0}]</span> &lt;{1}&gt;", idp.DisplayOrder, Builder.GetLanguageString("samlConfig_IdPList_Unnamed")));
                        }
                        else
                        {
                            header.Append(string.Format("<span class=\"idppriority\">[{0}]</span> {1}", idp.DisplayOrder, idp.Name));
                        }
                    }
                    using (Paragraph description = new Paragraph(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "description" })))
                    {
                        description.Append(idp.Description);
                    }
                }
                // The caret icon carries a visually hidden toggle label, so screen readers still
                // get text for the collapse control.
                using (new Span(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "collapse-icon las la-caret-square-down" })))
                {
                    using (new Span(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "sr-only" })))
                    {
                        Builder.HTMLContent.Append(Builder.GetLanguageString("samlConfig_IdPList_Toggle"));
                    }
                }
            }
        }

        /// <summary>
        /// The hidden "idp-id" input is left without a value for a new item, so a form for a
        /// provider that is not saved yet posts an empty ID. Existing providers post their stored
        /// ID back with the form.
        /// </summary>
        private void writeIdentificationSection(IdentityProvider idp, int currentIndex, bool isNewItem)
        {
            using (Input idpId = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(string.Format("idp-id-{0}", currentIndex), "idp-id", "idp-id")))
            {
                if (!isNewItem) { idpId.Value = idp.ID; }
            }
            createFormItem("idp-name", currentIndex, "label_Name", idp.Name, true);
            createFormItem("idp-desc", currentIndex, "label_Description", idp.Description, false);
        }

        /// <summary>
        /// Writes two required groups: a select for the authentication context comparison type and
        /// a textarea listing the context classes. The select values are the stored numbers, and
        /// the list shows them as Exact 0, Minimum 1, Better 3, Maximum 2. The option order differs
        /// from the numeric order, but each option is still matched on its number. A stored value
        /// outside 0 to 3 leaves no option marked selected.
        /// </summary>
        private void writeContextClassSection(IdentityProvider idp, int currentIndex, bool isNewItem)
        {
            var name = "idp-context-type";
            var id = name + "-" + currentIndex.ToString();
            var name2 = "idp-context";
            var id2 = name2 + "-" + currentIndex.ToString();
            using (FormGroup group = new FormGroup(Builder.HTMLContent))
            {
                using (Label label = new Label(Builder.HTMLContent, id))
                {
                    label.Append(Builder.GetLanguageString("saml_IdPMeta_ContextClassComp"));
                    label.Required();
                }
                using (Select select = new Select(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(id, name, name)))
                {
                    select.Required();
                    select.AddItem("0", "Exact", idp.AuthnContextClassComparisonType == 0);
                    select.AddItem("1", "Minimum", idp.AuthnContextClassComparisonType == 1);
                    select.AddItem("3", "Better", idp.AuthnContextClassComparisonType == 3);
                    select.AddItem("2", "Maximum", idp.AuthnContextClassComparisonType == 2);
                }
                using (Div noteDiv = new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "form-group-note text-right" })))
                {
                    noteDiv.Append(Builder.GetLanguageString("saml_IdPMeta_ContextClassComp_Desc"));
                }
            }
            using (FormGroup formgroup = new FormGroup(Builder.HTMLContent))
            {
                using (Label label = new Label(Builder.HTMLContent, id))
                {
                    label.Append(Builder.GetLanguageString("saml_IdPMeta_Context"));
                    label.Required();
                }
                using (TextArea textArea = new TextArea(Builder.HTMLContent, new ComponentAttributes(id2, name2, name2)))
                {
                    textArea.Required();
                    // The classes are joined with CRLF, one per line. A list of two class URIs
                    // becomes two lines in the textarea, and an empty list gives an empty
                    // textarea.
                    textArea.Append(string.Join("\r\n", idp.AuthnContextClasses));
                }
                using (Div noteDiv = new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "form-group-note text-right" })))
                {
                    noteDiv.Append(Builder.GetLanguageString("saml_IdPMeta_Context_Desc"));
                }
            }
        }

        /// <summary>
        /// Writes the metadata URL field, a refresh button, an auto-update checkbox and the
        /// update-frequency field. The URL input becomes read-only when the provider was built from
        /// metadata, so the source cannot be changed in place.
        /// </summary>
        private void writeMetaDataSection(IdentityProvider idp, int currentIndex)
        {
            using (FormGroup formGroup = new FormGroup(Builder.HTMLContent))
            {
                using (Label label = new Label(Builder.HTMLContent, string.Format("idp-metadata-{0}", currentIndex)))
                {
                    label.Append(Builder.GetLanguageString("saml_IdPMeta_URL"));
                }
                using (Input mdIn = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(string.Format("idp-metadata-{0}", currentIndex), "idp-metadata", "idp-metadata")))
                {
                    mdIn.Value = idp.MetaDataUri;
                    if (idp.FromMetadata) { mdIn.ReadOnly(); }
                }
                using (Flex flex2 = new Flex(Builder.HTMLContent, FlexContentJustification.Flex_Justify_End, FlexItemAlignment.Flex_Align_Center, new zentenix.http.Components.ComponentAttributes(classNames: new[] {"mt-2"})))
                {
                    using (Button refreshButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(string.Format("idp-metadata-refresh-{0}", currentIndex), classNames : new[] { "idp-metadata-refresh" })))
                    {
                        // Typed as a plain button so that clicking refresh does not submit the
                        // surrounding form.
                        refreshButton.Type = Button.ButtonType.Button;
                        refreshButton.Icon = LineAwesomeIcon.SyncSolid;
                        refreshButton.Text = Builder.GetLanguageString("button_Refresh");
                        refreshButton.Style = Button.ButtonStyle.Primary;
                    }
                    using (Checkbox autoupdate = new Checkbox(Builder.HTMLContent, new ComponentAttributes(string.Format("idp-autoupdate-{0}", currentIndex), "idp-autoupdate", classNames: new[] { "m-0" })))
                    {
                        // Auto-update shows as on whenever the stored frequency is above zero
                        // seconds. A zero or negative TimeSpan shows it as off.
                        autoupdate.Checked = idp.AutoUpdateFrequency.TotalSeconds > 0;
                        autoupdate.Label = Builder.GetLanguageString("samlConfig_IdPList_AutoUpdate");
                    }

                }
                // The frequency is shown in hours via TotalHours, so a one-day interval appears as
                // 24 and 90 minutes as 1.5. The note carries the formatted last-updated time
                // inside a span with its own class.
                createFormItem("idp-aufreq", currentIndex, "samlConfig_IdPList_AutoUpdateFreq", idp.AutoUpdateFrequency.TotalHours.ToString(), false, Input.InputType.Number, "<em>" + Builder.GetLanguageString("samlConfig_IdPList_LastUpdated") + "</em> <span class=\"idp-md-lastudpated\">" + ConfigHelpers.ToFormattedDateTime(idp.LastUpdated, true) + "</span>", false);
            }


        }

        /// <summary>
        /// Builds the single sign-on endpoint table from the provider's parsed metadata. There is
        /// one row per SingleSignOnService, each with an enabled checkbox, a location input and a
        /// binding select. The row counter, not currentIndex, goes into the field names, so names
        /// repeat across providers but each provider's fields sit in its own form.
        /// </summary>
        private void writeLoginEndpointSection(IdentityProvider idp, int currentIndex)
        {
            EntityDescriptor? metadata = idp.GetEntityDescriptor();
            using (Table tableEnvironment = new Table(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-ssolist" })))
            {
                tableEnvironment.Caption = Builder.GetLanguageString("samlConf_IdP_SSOnURL");
                
                // Every link in the chain is checked. Missing metadata, a missing IdP descriptor,
                // or an absent or empty service list all fall to the single blank row in the else
                // branch.
                if (metadata != null && metadata.IdPSsoDescriptor != null  && metadata.IdPSsoDescriptor.SingleSignOnServices != null && metadata.IdPSsoDescriptor.SingleSignOnServices.Count() > 0)
                {
                    int count = 0;
                    foreach (var sso in metadata.IdPSsoDescriptor.SingleSignOnServices)
                    {
                        using (Row row = tableEnvironment.AddRow())
                        {
                            // The checkbox state comes from IsEndpointEnabled with the endpoint's
                            // location and binding strings. The true argument asks about login
                            // endpoints; the logout table passes false for the same call.
                            row.AddCheckbox(string.Format("idp-sso-enabled-{0}", count), "1", "idp-sso-item idp-sso-enabled", idp.IsEndpointEnabled(sso.Location.ToString(), sso.Binding.ToString(), true), false, true);
                            using (Cell cellName = row.InitialiseCell())
                            {
                                cellName.Initialise();
                                using (Input input = new Input(Builder.HTMLContent, Input.InputType.Text,  new ComponentAttributes(null, string.Format("idp-sso-location-{0}", count), "idp-sso-item idp-sso-location")))
                                {
                                    input.Value = sso.Location.ToString();
                                    // Metadata-derived endpoints are read-only, so their location
                                    // cannot be edited here.
                                    if (idp.FromMetadata) { input.ReadOnly(); }
                                }
                            }
                            using (Cell cellDesc = row.InitialiseCell())
                            {
                                cellDesc.Initialise();
                                using (Select input = new Select(Builder.HTMLContent, new ComponentAttributes(null, string.Format("idp-sso-binding-{0}", count), "idp-sso-item idp-sso-binding")))
                                {
                                    if (idp.FromMetadata) { input.ReadOnly(); }
                                    // Each option is matched against the standard SAML 2.0 binding
                                    // URN, ignoring case. A binding that matches neither Redirect
                                    // nor POST leaves both options unselected.
                                    input.AddItem("0", "HTTP-Redirect", sso.Binding.ToString().Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase));
                                    input.AddItem("1", "HTTP-POST", sso.Binding.ToString().Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }
                        count++;
                    }
                }
                else
                {
                    // Fallback when the metadata holds no SSO endpoints: a single editable row
                    // with a required empty location and HTTP-Redirect preselected. The enabled
                    // flag is a hidden input fixed at "1" rather than a checkbox, so the entered
                    // endpoint always posts as enabled. It uses index 0, the same names the first
                    // metadata row would get.
                    using (Row row = tableEnvironment.AddRow())
                    {
                        using (Cell cellName = row.InitialiseCell())
                        {
                            cellName.Initialise();
                            using (Input input = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "idp-sso-enabled-0", "idp-sso-item idp-sso-enabled"))) { input.Value = "1"; }
                            using (Input input = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(null, "idp-sso-location-0", "idp-sso-item idp-sso-location")))
                            {
                                input.Value = "";
                                input.Required();
                            }
                        }
                        using (Cell cellDesc = row.InitialiseCell())
                        {
                            cellDesc.Initialise();
                            using (Select input = new Select(Builder.HTMLContent, new ComponentAttributes(null, "idp-sso-binding-0", "idp-sso-item idp-sso-binding")))
                            {
                                input.AddItem("0", "HTTP-Redirect", true);
                                input.AddItem("1", "HTTP-POST", false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors writeLoginEndpointSection for SingleLogoutServices, using the "idp-slo-" field
        /// names. The rows keep the shared "idp-sso-item" class, so both tables carry a common
        /// class.
        /// </summary>
        private void writeLogoutEndpointSection(IdentityProvider idp, int currentIndex)
        {
            EntityDescriptor? metadata = idp.GetEntityDescriptor();
            using (Table tableEnvironment = new Table(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-slolist" })))
            {
                tableEnvironment.Caption = Builder.GetLanguageString("samlConf_IdP_SSOutURL");

                // An empty or missing logout list falls back to one blank required row, as in the
                // login table.
                if (metadata != null && metadata.IdPSsoDescriptor != null && metadata.IdPSsoDescriptor.SingleLogoutServices != null && metadata.IdPSsoDescriptor.SingleLogoutServices.Count() > 0)
                {
                    int count = 0;
                    foreach (var slo in metadata.IdPSsoDescriptor.SingleLogoutServices)
                    {
                        using (Row row = tableEnvironment.AddRow())
                        {
                            // The false argument asks IsEndpointEnabled about a logout endpoint
                            // rather than a login endpoint.
                            row.AddCheckbox(string.Format("idp-slo-enabled-{0}", count), "1", "idp-sso-item idp-slo-enabled", idp.IsEndpointEnabled(slo.Location.ToString(), slo.Binding.ToString(), false), false, true);
                            using (Cell cellName = row.InitialiseCell())
                            {
                                cellName.Initialise();
                                using (Input input = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(null, string.Format("idp-slo-location-{0}", count), "idp-sso-item idp-slo-location")))
                                {
                                    input.Value = slo.Location.ToString();
                                    if (idp.FromMetadata) { input.ReadOnly(); }
                                }
                            }
                            using (Cell cellDesc = row.InitialiseCell())
                            {
                                cellDesc.Initialise();
                                using (Select input = new Select(Builder.HTMLContent, new ComponentAttributes(null, string.Format("idp-slo-binding-{0}", count), "idp-sso-item idp-slo-binding")))
                                {
                                    // Read-only for metadata-derived providers, the same as the
                                    // location input above.
                                    if (idp.FromMetadata) { input.ReadOnly(); }
                                    input.AddItem("0", "HTTP-Redirect", slo.Binding.ToString().Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect", StringComparison.OrdinalIgnoreCase));
                                    input.AddItem("1", "HTTP-POST", slo.Binding.ToString().Equals("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", StringComparison.OrdinalIgnoreCase));
                                }
                            }
                        }
                        count++;
                    }
                }
                else
                {
                    // Same fallback as the login table: a hidden enabled flag of "1", a required
                    // empty location and HTTP-Redirect preselected.
                    using (Row row = tableEnvironment.AddRow())
                    {
                        using (Cell cellName = row.InitialiseCell())
                        {
                            cellName.Initialise();
                            using (Input input = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "idp-slo-enabled-0", "idp-sso-item idp-slo-enabled"))) { input.Value = "1"; }
                            using (Input input = new Input(Builder.HTMLContent, Input.InputType.Text, new ComponentAttributes(null, "idp-slo-location-0", "idp-sso-item idp-slo-location")))
                            {
                                input.Value = "";
                                input.Required();
                            }
                        }
                        using (Cell cellDesc = row.InitialiseCell())
                        {
                            cellDesc.Initialise();
                            using (Select input = new Select(Builder.HTMLContent, new ComponentAttributes(null, "idp-slo-binding-0", "idp-sso-item idp-slo-binding")))
                            {
                                input.AddItem("0", "HTTP-Redirect", true);
                                input.AddItem("1", "HTTP-POST", false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lists the provider's certificates from metadata with thumbprint and expiry date. For
        /// manually configured providers it also adds per-row remove buttons and a panel for
        /// pasting a new certificate.
        /// </summary>
        private void writeCertificateSection(IdentityProvider idp, int currentIndex)
        {
            EntityDescriptor? metadata = idp.GetEntityDescriptor();
            using (Table tableEnvironment = new Table(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist" })))
            {
                tableEnvironment.Caption = Builder.GetLanguageString("samlConfig_IdPList_CertList");
                using (Row header = tableEnvironment.AddHeader())
                {
                    header.AddCell(Builder.GetLanguageString("samlConfig_IdPList_CertList_H_Certificate"), new zentenix.http.Components.ComponentAttributes(classNames: new[] {"col-cert" }));
                    header.AddCell(Builder.GetLanguageString("samlConfig_IdPList_CertList_H_Expiry"), new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-expiry" }));
                    header.AddCell("&nbsp", new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-remove" }));
                }

                // Signing certificates come first, then encryption certificates. A certificate
                // present in both lists therefore appears in two rows. Either list may be missing
                // or empty without affecting the other.
                List<X509Certificate2> certificates = new List<X509Certificate2>();
                if (metadata != null && metadata.IdPSsoDescriptor != null && metadata.IdPSsoDescriptor.SigningCertificates != null && metadata.IdPSsoDescriptor.SigningCertificates.Count() > 0)
                {
                    certificates.AddRange(metadata.IdPSsoDescriptor.SigningCertificates);
                }
                if (metadata != null && metadata.IdPSsoDescriptor != null && metadata.IdPSsoDescriptor.EncryptionCertificates != null && metadata.IdPSsoDescriptor.EncryptionCertificates.Count() > 0)
                {
                    certificates.AddRange(metadata.IdPSsoDescriptor.EncryptionCertificates);
                }
                if (certificates.Count > 0)
                {
                    foreach (var cert in certificates)
                    {
                        using (Row row = tableEnvironment.AddRow())
                        {
                            using (Cell cellName = row.InitialiseCell(new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-cert" })))
                            {
                                cellName.Initialise();
                                // Every row carries its certificate as PEM in a hidden array-named
                                // input "idp-cert[]", so posting the form sends the whole current
                                // list with no index needed.
                                using (Input hiddenRow = new Input(Builder.HTMLContent, Input.InputType.Hidden, new ComponentAttributes(null, "idp-cert[]")))
                                {
                                    hiddenRow.Value = zentenix.system.Security.PublicKeyInfrastructure.X509Certificate2ToPem(cert, false);
                                }
                                using (Anchor anchorRow = new Anchor(Builder.HTMLContent, "#", new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-cert-link" })))
                                {
                                    anchorRow.HREF = "#";
                                    // The thumbprint is used as both the link text and its title,
                                    // so each row is identified by its certificate hash.
                                    anchorRow.Title = cert.Thumbprint;
                                    anchorRow.Text = cert.Thumbprint;
                                }
                            }
                            row.AddCell(ConfigHelpers.ToFormattedDate(cert.NotAfter), new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-expiry" }));
                            // Only non-metadata providers get a remove button. Metadata-derived
                            // rows get a blank cell instead, so every row keeps three columns
                            // under the header.
                            if (!idp.FromMetadata)
                            {
                                using (Cell removeCell = row.InitialiseCell(new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-remove" })))
                                {
                                    removeCell.Initialise();
                                    using (Button removeButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-cert-remove" })))
                                    {
                                        removeButton.Icon = LineAwesomeIcon.TimesSolid;
                                        removeButton.Text = "<span class=\"sr-only\">" + Builder.GetLanguageString("samlConfig_IdPList_CertList_Remove") + "</span>";
                                        removeButton.Size = Button.ButtonSize.Small;
                                        removeButton.Style = Button.ButtonStyle.Primary;
                                        removeButton.Type = Button.ButtonType.Button;
                                    }
                                }

                            }
                            else
                            {
                                row.AddCell("&nbsp;", new zentenix.http.Components.ComponentAttributes(classNames: new[] { "col-remove" }));
                            }
                        }
                    }
                }
                else
                {
                    // With no certificates, no rows are written, and StartNewBody is called on the
                    // table in their place.
                    tableEnvironment.StartNewBody();
                }
            }
            // The add panel is left out for metadata-derived providers, whose certificate list
            // comes from the metadata.
            if (!idp.FromMetadata)
            {
                using (Div addDiv = new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist-add" })))
                {
                    using (Button add = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist-newbtn" })))
                    {
                        add.Icon = LineAwesomeIcon.PlusSolid;
                        add.Text = Builder.GetLanguageString("samlConfig_IdPList_CertList_New");
                        add.Size = Button.ButtonSize.Small;
                        add.Style = Button.ButtonStyle.Primary;
                        add.Type = Button.ButtonType.Button;
                    }
                    using (FormGroup formgroup = new FormGroup(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist-atbc" })))
                    {
                        // The paste area has no id or name, so its contents are not posted with
                        // the form by name.
                        using (TextArea idp_cert = new TextArea(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes()))
                        {

                        }
                        // Save and cancel are plain buttons, so neither submits the provider form.
                        using (Button idp_cert_save = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist-new-submit mr-2" })))
                        {
                            idp_cert_save.Icon = LineAwesomeIcon.SaveSolid;
                            idp_cert_save.Size = Button.ButtonSize.Small;
                            idp_cert_save.Text = Builder.GetLanguageString("samlConfig_IdPList_CertList_Add");
                            idp_cert_save.Style = Button.ButtonStyle.Primary;
                            idp_cert_save.Type = Button.ButtonType.Button;
                        }
                        using (Button idp_cert_cancel = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-certlist-new-cancel" })))
                        {
                            idp_cert_cancel.Icon = LineAwesomeIcon.TimesCircleSolid;
                            idp_cert_cancel.Size = Button.ButtonSize.Small;
                            idp_cert_cancel.Text = Builder.GetLanguageString("label_Cancel");
                            idp_cert_cancel.Style = Button.ButtonStyle.DarkGray;
                            idp_cert_cancel.Type = Button.ButtonType.Button;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes one full provider panel, with the header, the collapsible body and a form holding
        /// every section in a fixed order. A null provider stands for a new entry: a default
        /// IdentityProvider supplies the field values, and isNewItem keeps its hidden ID empty.
        /// </summary>
        private void writeIdPSection(IdentityProvider? idp, int currentIndex)
        {
            
            bool isNewItem = false;
            if (idp == null)
            {
                isNewItem = true;
                idp = new IdentityProvider();
            }
            using (Div idpItemDiv = new Div(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idpitem" })))
            {
                writeIdPHeader(idp, currentIndex);
                using (DivDeferred itemDiv = new DivDeferred(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(string.Format("idp-{0}", currentIndex), classNames: new[] { "collapse" })))
                {
                    // data-parent ties each panel to the "#idplist" accordion, so the Bootstrap
                    // collapse script manages every panel as part of that one group.
                    itemDiv.Attributes.AddCustomAttribute("data-parent", "#idplist");
                    itemDiv.Initialise();
                    // The entity descriptor is fetched here only for the entity ID field. The
                    // endpoint and certificate writers each call GetEntityDescriptor again for
                    // themselves.
                    EntityDescriptor? metadata = idp.GetEntityDescriptor();
                    using (Form idpItemForm = new Form(Builder.HTMLContent, new FormAttributes(classNames: new[] { "card card-body" })))
                    {
                        idpItemForm.Initialise();
                        writeIdentificationSection(idp, currentIndex, isNewItem);
                        // The display order is a required number. It is the same value shown in
                        // brackets in the panel header.
                        createFormItem("idp-order", currentIndex, "samlConfig_IdPList_DisplayOrder", idp.DisplayOrder.ToString(), true, Input.InputType.Number, Builder.GetLanguageString("samlConfig_IdPList_DisplayOrder_Desc"));
                        writeContextClassSection(idp, currentIndex, isNewItem);
                        writeMetaDataSection(idp, currentIndex);
                        // The entity ID comes from the parsed metadata and is empty when there is
                        // none, as for a new provider.
                        createFormItem("idp-entityid", currentIndex, "samlConfig_IdPList_IdP_EntityID", metadata == null ? "" : metadata.EntityId, true, Input.InputType.Text, null, idp.FromMetadata);
                        writeLoginEndpointSection(idp, currentIndex);
                        writeLogoutEndpointSection(idp, currentIndex);
                        writeCertificateSection(idp, currentIndex);
                        // A horizontal rule separates the configuration sections from the remove
                        // and save buttons.
                        Builder.HTMLContent.Append("<hr>");
                        using (Flex buttonFlex = new Flex(Builder.HTMLContent, FlexContentJustification.Flex_Justify_End, FlexItemAlignment.Flex_Align_Center, new zentenix.http.Components.ComponentAttributes(classNames : new[] { "text-right" })))
                        {
                            // Remove and save are both plain buttons, so neither submits the form
                            // on its own.
                            using (Button removeButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-remove" })))
                            {
                                removeButton.Icon = LineAwesomeIcon.TimesSolid;
                                removeButton.Text = Builder.GetLanguageString("button_Remove");
                                removeButton.Style = Button.ButtonStyle.Secondary;
                                removeButton.Type = Button.ButtonType.Button;
                            }
                            using (Button saveButton = new Button(Builder.HTMLContent, new zentenix.http.Components.ComponentAttributes(classNames: new[] { "idp-save mr-2" })))
                            {
                                saveButton.Icon = LineAwesomeIcon.SaveSolid;
                                saveButton.Text = Builder.GetLanguageString("button_SaveChanges");
                                saveButton.Style = Button.ButtonStyle.Tertiary;
                                saveButton.Type = Button.ButtonType.Button;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes a hidden count of the stored providers, then one panel per provider with indexes
        /// starting at 1. If there are no providers and no blank form was requested, it writes a
        /// centred message instead. The blank form, when requested, takes the next index: with
        /// three providers it gets index 4, and with none it gets 1.
        /// </summary>
        public override void BuildHTML()
        {
            int currentIndex = 0;
            IReadOnlyList<IdentityProvider>? providers = configuration.SAML.GetAllIdentityProviders();
            using (Input numIdPs = new Input(Builder.HTMLContent,Input.InputType.Hidden, new zentenix.http.Components.ComponentAttributes("saml-conf-idp-count")))
            {
                // A null provider list is treated as zero. The count never includes the blank
                // new-item form.
                if (providers == null) { numIdPs.Value = "0"; }
                else { numIdPs.Value = providers.Count.ToString(); }
            }
            if (providers != null && providers.Count > 0)
            {
                foreach (var provider in providers)
                {
                    // The index is incremented before use, so the first provider is 1 and
                    // currentIndex ends equal to the number of providers.
                    currentIndex++;
                    writeIdPSection(provider, currentIndex);
                }
            }
            else if (!includeNewEmpty)
            {
                // Only shown when there is nothing to list and no blank form was requested.
                FlexConfiguration flexConfiguration = new FlexConfiguration { Justification = FlexContentJustification.Flex_Justify_Center, Alignment = FlexItemAlignment.Flex_Align_Center, Direction = FlexDirection.Flex_Column };
                using (Flex flex = new Flex(Builder.HTMLContent, flexConfiguration))
                {
                    using (HeaderText heading = new HeaderText(Builder.HTMLContent, 3))
                    {
                        heading.Append(Builder.GetLanguageString("samlConfig_IdPList_NoIdPsDefined"));
                    }
                    using (HeaderText subheading = new HeaderText(Builder.HTMLContent, 5))
                    {
                        subheading.Append(Builder.GetLanguageString("samlConfig_IdPList_NoIdPsDefined_Desc"));
                    }
                }
            }

            if (includeNewEmpty)
            {
                // Added after the existing panels with the next free index, so its element ids do
                // not clash with theirs.
                writeIdPSection(null, currentIndex + 1);
            }
        }
    }
}
