/*
 * Renders a modal for choosing the host certificate used by the SAML configuration. Access needs
 * the bit with value 8 in the user's Settings. The posted skipsncheck flag decides whether the
 * lookup applies its check against the SAML return URI, and the posted selectedcert thumbprint
 * decides which radio button starts checked. With no certificates it shows a notice, plus a
 * show-all button while the check is on; otherwise every certificate of every returned set becomes
 * one table row with a radio button. Rows are numbered by one flat counter across all sets, which
 * ties each radio button to its label and to the preselection.
 */
using zentenix.http.Components;
using zentenix.http.Components.Forms;
using zentenix.http.Components.Icons;
using DynamicBootstrapWindow = zentenix.http.DResource.DynamicBootstrapWindow;
using zentenix.lapsui.configuration;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.Security;
using System;
using System.Collections.Generic;

using Button = zentenix.http.Components.Forms.Button;

namespace zentenix.lapsui.service.Ajax.Settings.SAML
{
    [DResourceAttr("saml-config-select-cert.html", 1, 1)]
    class SAMLSelectCertificateModal : DynamicBootstrapWindowEx
    {
        /// <summary>
        /// Read from skipsncheck with a default of false; false makes the certificate lookup apply
        /// its check.
        /// </summary>
        private bool _skipSubjectNameCheck;

        /// <summary>
        /// Thumbprint posted as selectedcert, default null; it is matched case-insensitively
        /// against each listed certificate.
        /// </summary>
        private string _selectedCertThumb;

        public SAMLSelectCertificateModal() : base("modal-saml-config-select-cert", true)
        { }

        public override void Initialize()
        {
            base.Initialize();

            this.Title = this.Builder.GetLanguageString("samlConfig_Modal_Title");
            this.RequiresCSRF = false;
        }

        protected override void SetupForm()
        {
            base.SetupForm();

            this.FormAttributes.ID = "frm-saml-conf-select-cert";
        }

        public override bool Authorized()
        {
            if (!base.Authorized()) { return false; }

            // Refused unless the bit with value 8 is set in the user's Settings, on top of
            // whatever the base check requires.
            if (((int)this.UserObject.Settings & 8) != 8) { return false; }

            return true;
        }

        public override void ProcessPostAuthInputs()
        {
            base.ProcessPostAuthInputs();

            _skipSubjectNameCheck = this.Builder.RequestData.GetBoolean("skipsncheck", false);
            // A missing value leaves null, which skips the preselection search in WriteBody.
            _selectedCertThumb = this.Builder.RequestData.GetString("selectedcert", null, zentenix.http.Request.PostDataType.AllData, zentenix.system.ExtensionMethods.FilterType.Default, zentenix.system.ExtensionMethods.FilterFlags.None);
        }

        protected override void InitButtons()
        {
            base.InitButtons();

            // Save button in the far-left footer slot; the right main button is relabelled Cancel
            // below.
            Button saveChanges = new Button(null, new ComponentAttributes("btn-confirm-save-perm", "btn-confirm-save-perm"));
            saveChanges.Type = Button.ButtonType.Clickable;
            saveChanges.Text = this.Builder.GetLanguageString("button_SaveChanges");
            saveChanges.Style = Button.ButtonStyle.Primary;
            saveChanges.Icon = LineAwesomeIcon.Debug;
            this.SetButton(ButtonSlot.FarLeft, saveChanges);

            this.Buttons[ButtonSlot.RightMain].Text = this.Builder.GetLanguageString("action_Cancel");
        }

        protected override void WriteBody()
        {
            // The SAML return URI is the only entry passed in the list; the second argument is
            // true unless skipsncheck was posted true.
            List<HostCertificates> certs = HostCertificates.GetAllHostCertificates(new List<string>() { zentenix.lapsui.configuration.SAML.ReturnUri }, !_skipSubjectNameCheck);

            // A null result is handled the same as an empty list.
            if (certs == null || certs.Count == 0)
            {
                using (HeaderText certHeader = new HeaderText(this.Builder.HTMLContent, 3))
                {
                    certHeader.Append(this.Builder.GetLanguageString("samlConfig_NoCert_Header"));
                }

                using (Div certDescription = new Div(this.Builder.HTMLContent))
                {
                    certDescription.Append(this.Builder.GetLanguageString("samlConfig_NoCert_Desc"));
                }

                // The show-all button appears only when the lookup applied its check, not when it
                // already ran without one.
                if (!_skipSubjectNameCheck)
                {
                    using (new Div(this.Builder.HTMLContent, new ComponentAttributes(null, null, "text-center")))
                    {
                        using (Button doneButton = new Button(this.Builder.HTMLContent, new ComponentAttributes("saml-cert-showall", null)))
                        {
                            doneButton.Icon = LineAwesomeIcon.Random;
                            doneButton.Style = Button.ButtonStyle.Warning;
                            doneButton.Text = this.Builder.GetLanguageString("samlConfig_NoCertShowAll");
                            doneButton.Type = Button.ButtonType.Small;
                        }
                    }
                }

                return;
            }

            using (HeaderText certHeader = new HeaderText(this.Builder.HTMLContent, 5))
            {
                certHeader.Append(this.Builder.GetLanguageString("samlConfig_SelectCert_Header"));
            }

            using (SmallNote certDesc = new SmallNote(this.Builder.HTMLContent))
            {
                certDesc.Append(this.Builder.GetLanguageString("samlConfig_SelectCert_Desc"));

                // The same show-all link, offered only when the lookup applied its check.
                if (!_skipSubjectNameCheck)
                {
                    using (Anchor anchor = new Anchor(this.Builder.HTMLContent, new ComponentAttributes("saml-cert-showall", null)))
                    {                        
                        anchor.Text = this.Builder.GetLanguageString("samlConfig_NoCertShowAll_Alt");
                    }
                }
            }

            using (zentenix.http.Components.Table.Table certs_table = new zentenix.http.Components.Table.Table(this.Builder.HTMLContent))
            {
                certs_table.Responsive = true;
                certs_table.ScrollConfig = zentenix.http.Components.Layout.ScrollContainer.ScrollConfig.Vertical;

                using (zentenix.http.Components.Table.Row headerRow = certs_table.AddHeader())
                {
                    headerRow.AddCell("&nbsp;");
                    headerRow.AddCell(this.Builder.GetLanguageString("samlConfig_Cert_Subject"));
                    headerRow.AddCell(this.Builder.GetLanguageString("samlConfig_Cert_Store"));
                    headerRow.AddCell(this.Builder.GetLanguageString("samlConfig_Cert_Expires"));
                    headerRow.AddCell(this.Builder.GetLanguageString("samlConfig_Cert_Thumbprint"));
                }

                // One flat row counter across all certificate sets, used by both the search pass
                // and the render pass.
                int i = 0;

                // Defaults to 0, so when no thumbprint was posted or none matches, the first row
                // is checked.
                int selIndex = 0;
                bool found = false;
                // Suppose set A holds two certificates and set B holds one, and the posted
                // thumbprint matches B's certificate. A's two misses take i from 0 to 2, and B's
                // certificate matches at i = 2, so selIndex is 2. The search advances i only on a
                // miss, which keeps it in step with the render pass, where each row adds one.
                if(!string.IsNullOrWhiteSpace(_selectedCertThumb))
                {
                    foreach (HostCertificates certset in certs)
                    {
                        foreach (HostCertificates.HostCertificateInfo cert in certset.Certificates)
                        {
                            if(string.Equals(cert.Certificate.Thumbprint, _selectedCertThumb, StringComparison.InvariantCultureIgnoreCase))
                            {
                                selIndex = i;
                                found = true;
                                // This break leaves the inner loop; the outer loop then stops
                                // too, so the first match is the one kept.
                                break;
                            }
                            else { i++; }
                        }
                        if (found) { break; }
                    }
                }
                // Reset so the render pass numbers rows from 0, just as the search did.
                i = 0;

                foreach (HostCertificates certset in certs)
                {
                    foreach (HostCertificates.HostCertificateInfo cert in certset.Certificates)
                    {
                        using (zentenix.http.Components.Table.Row r = certs_table.AddRow())
                        {
                            using (zentenix.http.Components.Table.Cell rbSelCell = r.InitialiseCell(new ComponentAttributes(null, null, "align-middle")))
                            {
                                rbSelCell.Initialise();

                                using (Input rbSel = new Input(this.Builder.HTMLContent, Input.InputType.CRadioButton, new ComponentAttributes(null, "saml-cert-select")))
                                {
                                    // Labels the radio button by the subject cell's label, whose
                                    // ID is built from the same counter.
                                    rbSel.Attributes.AddCustomAttribute("aria-labelledby", String.Format("saml-cert-select-{0}", i));

                                    // The lowercased store name and the thumbprint are kept as
                                    // data attributes, since no Value is set on the radio button.
                                    rbSel.Attributes.AddCustomAttribute("data-store", cert.Store.ToString().ToLower());
                                    rbSel.Attributes.AddCustomAttribute("data-thumb", cert.Certificate.Thumbprint);

                                    if (i == selIndex) { rbSel.Attributes.AddCustomAttribute("checked", "true"); }
                                }
                            }
                            // The label ID saml-cert-select-{i} matches the aria-labelledby set on
                            // this row's radio button.
                            r.AddCell(String.Format("<label id=\"saml-cert-select-{0}\">{1}</label>", i, cert.SubjectCN));

                            // Store names map to fixed English labels rather than language
                            // strings; the My store is shown as Personal.
                            switch (cert.Store)
                            {
                                case System.Security.Cryptography.X509Certificates.StoreName.Root:
                                    r.AddCell("Root");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.My:
                                    r.AddCell("Personal");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.AddressBook:
                                    r.AddCell("AddressBook");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.AuthRoot:
                                    r.AddCell("AuthRoot");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.CertificateAuthority:
                                    r.AddCell("CertificateAuthority");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.Disallowed:
                                    r.AddCell("Disallowed");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.TrustedPeople:
                                    r.AddCell("TrustedPeople");
                                    break;
                                case System.Security.Cryptography.X509Certificates.StoreName.TrustedPublisher:
                                    r.AddCell("TrustedPublisher");
                                    break;
                                default:
                                    break;
                            }

                            // Expiry is the certificate's NotAfter, passed through the shared date
                            // formatter.
                            r.AddCell(ConfigHelpers.ToFormattedDate(cert.Certificate.NotAfter));
                            r.AddCell(cert.Certificate.Thumbprint);
                        }
                        // Incremented after each row so the next row's label ID and preselection
                        // test use the next index.
                        i++;
                    }
                }
            }
        }
    }
}
