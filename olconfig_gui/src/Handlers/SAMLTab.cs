/*
 * Drives the SAML tab: choosing the server's signing certificate, importing one from a PFX file or
 * pasted base64 text, adding identity providers from metadata, and switching SAML sign-in on or
 * off. Refresh shows the saved mode, warns when the saved signing certificate cannot be loaded
 * with its private key, fills the certificate list and selects the saved entry. _certificates
 * keeps those certificates in the list's order, so a selected index maps straight back to a store
 * and thumbprint. Selecting, loading and pasting a certificate all end in ChooseCertificate, which
 * saves it only if its private key loads, then refreshes. The enable option stays disabled until a
 * signing certificate is saved.
 */
using zentenix.http.Security;
using zentenix.lapsui.configuration;
using zentenix.lapsui.configuration.SAMLEntities;
using zentenix.log;
using zentenix.system.Security;
using olconfig_gui.Modals;
using ITfoxtec.Identity.Saml2.Schemas.Metadata;
using Microsoft.VisualBasic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class SAMLTab : BaseConfigHandler
    {
        bool _refreshInProgress = false;
        // The certificates the list shows, in its order.
        List<HostCertificates.HostCertificateInfo> _certificates = new List<HostCertificates.HostCertificateInfo>();
        const string SAML_DOCS_PATH = "https://docs.vendor.example/overlaps/docs/installation-and-configuration/setting-up-saml-authentication/";

        public SAMLTab(frmOLConfig configForm) 
            : base(configForm)
        {}

        public override void Initialize()
        {
            base.Initialize();
            ConfigForm.lnkSAMLDocs.Text = SAML_DOCS_PATH;
        }

        public override void Refresh()
        {
            _refreshInProgress = true;

            // Every mode but Disabled shows as Enabled, so this tab does not tell Optional from
            // Required.
            if (SAML.OperatingMode != SAML.SAMLOperatingMode.Disabled)
            {
                ConfigForm.rbSAMLEnabled.Checked = true;
                ConfigForm.rbSAMLDisabled.Checked = false;
            }

            // Stays true only when a signing certificate is saved; it keeps the comparison below
            // from reading a null ServerSigningCertificateInfo and decides whether the enable
            // option is available.
            bool foundCert = true;

            //server certificate
            if (SAML.ServerSigningCertificateInfo != null)
            {
                // A saved certificate that does not load with its private key is reported on each
                // Refresh but stays saved.
                if (SAML.ServerSigningCertificateInfo.LoadAsPrivateKey() == null)
                    MessageBox.Show("The saved signing certificate could not be loaded with its private key.", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                foundCert = false;
            }

            // Every machine certificate with a private key (no host name to match), the saved one chosen.
            ConfigForm.cbSAMLSelectCert.Items.Clear();
            // An empty host-name list is passed with false; the certificates of every returned
            // host entry are flattened into one list, and the combo box items follow its order one
            // for one.
            _certificates = HostCertificates.GetAllHostCertificates(new List<string>(), false).SelectMany(h => h.Certificates).ToList();
            foreach (var c in _certificates)
            {
                ConfigForm.cbSAMLSelectCert.Items.Add(c.SubjectCN + " (" + c.Certificate.Thumbprint + ")");
                // The saved certificate is matched on both store and thumbprint, with the
                // thumbprint compared ignoring case, so a lowercase saved thumbprint still selects
                // the same certificate listed in uppercase.
                if (foundCert && c.Store == SAML.ServerSigningCertificateInfo.CertificateStoreName &&
                    string.Equals(c.Certificate.Thumbprint, SAML.ServerSigningCertificateInfo.CertificateIdentifier, StringComparison.OrdinalIgnoreCase))
                    ConfigForm.cbSAMLSelectCert.SelectedIndex = ConfigForm.cbSAMLSelectCert.Items.Count - 1;
            }

            _refreshInProgress = false;

            // Without a saved signing certificate, SAML cannot be switched on from this tab.
            if (foundCert)
                ConfigForm.rbSAMLEnabled.Enabled = true;
            else
                ConfigForm.rbSAMLEnabled.Enabled = false;
        }

        public override void RegisterEventHandlers()
        {
            ConfigForm.cbSAMLSelectCert.SelectionChangeCommitted += CbSAMLSelectCert_SelectionChangeCommitted;
            ConfigForm.btnSAMLCertFromFile.Click += BtnSAMLCertFromFile_Click;
            ConfigForm.btnSAMLCertPaste.Click += BtnSAMLCertPaste_Click;
            ConfigForm.btnSAMLLoadIdpMetadata.Click += BtnSAMLLoadIdpMetadata_Click;
            ConfigForm.btnSAMLIdPViewEdit.Click += BtnSAMLIdPViewEdit_Click;
            ConfigForm.rbSAMLEnabled.Click += RbSAMLEnabled_Click;
            ConfigForm.rbSAMLDisabled.Click += RbSAMLDisabled_Click;
            ConfigForm.lnkSAMLDocs.Click += LnkSAMLDocs_Click;
        }

        public override void UnRegisterEventHandlers()
        {
            ConfigForm.cbSAMLSelectCert.SelectionChangeCommitted -= CbSAMLSelectCert_SelectionChangeCommitted;
            ConfigForm.btnSAMLCertFromFile.Click -= BtnSAMLCertFromFile_Click;
            ConfigForm.btnSAMLCertPaste.Click -= BtnSAMLCertPaste_Click;
            ConfigForm.btnSAMLLoadIdpMetadata.Click -= BtnSAMLLoadIdpMetadata_Click;
            ConfigForm.btnSAMLIdPViewEdit.Click -= BtnSAMLIdPViewEdit_Click;
            ConfigForm.rbSAMLEnabled.Click -= RbSAMLEnabled_Click;
            ConfigForm.rbSAMLDisabled.Click -= RbSAMLDisabled_Click;
            ConfigForm.lnkSAMLDocs.Click -= LnkSAMLDocs_Click;
        }
        #region Event Handlers

        private void LnkSAMLDocs_Click(object sender, EventArgs e)
        {
            // Process.Start with an address hands it to the shell, which opens it with the default
            // handler.
            Process.Start(SAML_DOCS_PATH);
        }


        private void CbSAMLSelectCert_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // SelectionChangeCommitted fires for user choices, not for the SelectedIndex set in
            // Refresh; the index picks the matching entry in _certificates because both were
            // filled in the same order.
            if (_refreshInProgress) return;
            var chosen = _certificates[ConfigForm.cbSAMLSelectCert.SelectedIndex];
            ChooseCertificate(chosen.Certificate.Thumbprint, chosen.Store);
        }

        /// <summary>
        /// Stores the certificate by thumbprint from the machine's store, as the web's SAML
        /// configuration does, once it loads with its private key.
        /// </summary>
        private void ChooseCertificate(string thumbprint, StoreName storeName)
        {
            var info = new CertificateInformation { CertificateIdentifier = thumbprint, CertificateStoreName = storeName };
            // When ProtectPrivateKeyInMemory is on, the info gets a fresh random 32-character
            // password; otherwise it gets null.
            info.SetPassword(SAML.ProtectPrivateKeyInMemory ? AESLib.RandomString(32) : null);
            // A null load result and a certificate without a private key both fail this test,
            // leaving the saved certificate unchanged.
            if (info.LoadAsPrivateKey()?.HasPrivateKey != true)
            {
                MessageBox.Show("The certificate could not be loaded with its private key.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else
            {
                SAML.ServerSigningCertificateInfo = info;
                ServiceRestartRequired = true;
            }
            // Runs after success or failure, so the list selection again reflects the saved
            // certificate, or none.
            Refresh();
        }

        /// <summary>
        /// Loads a PFX with the password asked for, puts it into the machine's Personal store and
        /// chooses it.
        /// </summary>
        private void ImportCertificate(Func<byte[]> readPfx)
        {
            using (frmCertPassword pass = new frmCertPassword())
            {
                // Cancelling the password prompt returns before readPfx is called, so nothing is
                // read.
                if (pass.ShowDialog(ConfigForm) != DialogResult.OK) return;
                try
                {
                    // readPfx runs inside the try, so an unreadable file or invalid base64 is
                    // reported the same way as a wrong password. MachineKeySet and PersistKeySet
                    // keep the private key in the machine key store after this object is gone, so
                    // the store entry stays usable.
                    var cert = new X509Certificate2(readPfx(), pass.Password, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet);
                    new CertificateStore().AddToLocalComputerPersonalStore(cert, true);
                    // The imported certificate is chosen from the Personal (My) store it was just
                    // added to, going through the same private-key check as a list choice.
                    ChooseCertificate(cert.Thumbprint, StoreName.My);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Failed certificate import.", ex);
                    MessageBox.Show("Failed to load the certificate: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void BtnSAMLCertFromFile_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.Filter = "PKCS Certificate Files (*.pfx; *.p12)|*.pfx;*.p12|All Files (*.*)|*.*";
                if (openDialog.ShowDialog() == DialogResult.OK)
                    ImportCertificate(() => File.ReadAllBytes(openDialog.FileName));
            }
        }

        private void BtnSAMLCertPaste_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            // The clipboard holds the PFX as base64 text.
            ImportCertificate(() => Convert.FromBase64String(Clipboard.GetText()));
        }

        /// <summary>
        /// As the web's read-saml-metadata.json: a new provider from the metadata, every endpoint it
        /// lists enabled, its certificates trusted, saved.
        /// </summary>
        private void BtnSAMLLoadIdpMetadata_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            // InputBox returns an empty string when cancelled, which the next check turns into a
            // silent return.
            string address = Interaction.InputBox("Metadata address or file:", "Load IdP Metadata");
            if (string.IsNullOrWhiteSpace(address)) return;
            // Reading, parsing and every later step share this one catch, so a failure at any
            // point shows one error and the provider is not saved.
            try
            {
                // An existing local path is read as a file; any other text is downloaded as an
                // address.
                bool isFile = File.Exists(address);
                string xml = isFile ? File.ReadAllText(address) : new WebClient().DownloadString(address);
                var descriptor = new EntityDescriptor().ReadIdPSsoDescriptor(xml);
                // Only a provider read from an address is refreshed from it later.
                var idp = new IdentityProvider { Name = descriptor.EntityId, MetaDataUri = address, FromMetadata = !isFile };
                idp.SetEntityDescriptor(descriptor, xml);
                // Null endpoint lists count as empty; sign-on endpoints are added with true as the
                // last argument and logout endpoints with false.
                foreach (var s in descriptor.IdPSsoDescriptor.SingleSignOnServices ?? new SingleSignOnService[0])
                    idp.AddEnabledEndpoint(s.Location, s.Binding, true);
                foreach (var s in descriptor.IdPSsoDescriptor.SingleLogoutServices ?? new SingleLogoutService[0])
                    idp.AddEnabledEndpoint(s.Location, s.Binding, false);
                // The signing and encryption certificates, taken together, are added to the
                // TrustedPeople store.
                foreach (var cert in (descriptor.IdPSsoDescriptor.SigningCertificates ?? new X509Certificate2[0]).Concat(descriptor.IdPSsoDescriptor.EncryptionCertificates ?? new X509Certificate2[0]))
                    PublicKeyInfrastructure.AddCertificateToStore(cert, StoreName.TrustedPeople);
                // The provider is added with false, then the whole provider list is saved.
                SAML.AddIdentityProvider(idp, false);
                SAML.SaveIdentityProviders();
                ServiceRestartRequired = true;
                MessageBox.Show("The identity provider " + idp.Name + " has been added.", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception reading IdP SAML Metadata.", ex);
                MessageBox.Show("Failed to read the metadata: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The providers are the SAML settings IdentityProvider0000, 0001...: the Settings tab shows
        /// and edits them.
        /// </summary>
        private void BtnSAMLIdPViewEdit_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            // Switches to the Settings tab and shows only SAML rows whose key starts with
            // IdentityProvider, e.g. IdentityProvider0001; the loop sets each row's visibility
            // after the filter text is set.
            ConfigForm.tcConfig.SelectedTab = ConfigForm.tpSettings;
            ConfigForm.tbFilter.Text = "IdentityProvider";
            foreach (DataGridViewRow row in ConfigForm.dgvSettings.Rows)
                row.Visible = (string)row.Cells["colCategory"].Value == "SAML" && ((string)row.Cells["colKey"].Value).StartsWith("IdentityProvider");
        }

        private void RbSAMLEnabled_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            // Sign-in through SAML is offered beside the others; a mode set to Required stays.
            if (SAML.OperatingMode == SAML.SAMLOperatingMode.Disabled)
                SAML.OperatingMode = SAML.SAMLOperatingMode.Optional;
            // The restart flag is set even when the mode was already Optional or Required and
            // nothing changed.
            ServiceRestartRequired = true;
        }

        private void RbSAMLDisabled_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
            SAML.OperatingMode = SAML.SAMLOperatingMode.Disabled;
            ServiceRestartRequired = true;
        }

        #endregion
    }
}
