using zentenix.lapsui.configuration;
using zentenix.system.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    /// <summary>
    /// Shows single sign-on state and checks the stored signing certificate; SAML can only be
    /// switched on when a certificate is stored.
    /// </summary>
    internal class SAMLTab : BaseConfigHandler
    {
        bool _refreshInProgress = false;
        const string SAML_DOCS_PATH = "https://docs.vendor.example/overlaps/docs/installation-and-configuration/setting-up-saml-authentication/";

        public SAMLTab(frmOLConfig configForm) 
            : base(configForm)
        {}

        public override void Initialize()
        {
            base.Initialize();
            // The link shows the same address that clicking it opens.
            ConfigForm.lnkSAMLDocs.Text = SAML_DOCS_PATH;
        }

        public override void Refresh()
        {
            _refreshInProgress = true;

            // Only the enabled state is pushed to the radio buttons here; when disabled they keep
            // their current checked state.
            if (SAML.OperatingMode != SAML.SAMLOperatingMode.Disabled)
            {
                ConfigForm.rbSAMLEnabled.Checked = true;
                ConfigForm.rbSAMLDisabled.Checked = false;
            }

            // Stays true when a certificate record exists even if its private key fails to load;
            // that case only shows a warning.
            bool foundCert = true;

            //server certificate
            if (SAML.ServerSigningCertificateInfo != null)
            {
                if (SAML.ServerSigningCertificateInfo.LoadAsPrivateKey() == null)
                    MessageBox.Show("The saved ", "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                foundCert = false;
            }

            // The returned list is not used, and this call is made with an empty list and false.
            HostCertificates.GetAllHostCertificates(new List<string>(), false);

            _refreshInProgress = false;

            // Enabling the SAML radio button after the flag is cleared does not raise Click, so it
            // needs no guard.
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
            // Opens the documentation address with the system's default handler.
            Process.Start(SAML_DOCS_PATH);
        }


        private void CbSAMLSelectCert_SelectionChangeCommitted(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void BtnSAMLCertFromFile_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void BtnSAMLCertPaste_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void BtnSAMLLoadIdpMetadata_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void BtnSAMLIdPViewEdit_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void RbSAMLEnabled_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        private void RbSAMLDisabled_Click(object sender, EventArgs e)
        {
            if (_refreshInProgress) return;
        }

        #endregion
    }
}
