/*
 * Binds the Active Directory tab's port, SSL and credential controls to the static ActiveDirectory
 * configuration settings. Refresh copies each setting into its control while _refreshInProgress is
 * set, so the change events those assignments raise return early instead of writing the same
 * values back. After that, each user change writes its one matching setting and sets
 * ServiceRestartRequired. The clear-credentials button is enabled only when stored credentials
 * exist, and clearing them re-runs Refresh so the button follows the stored state again.
 */
using zentenix.lapsui.configuration;
using System;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class ActiveDirectory : BaseConfigHandler
    {
        /// <summary>
        /// True only while Refresh is running; every change handler checks it so that programmatic
        /// updates are not treated as user edits.
        /// </summary>
        bool _refreshInProgress = false;

        public ActiveDirectory(frmOLConfig configForm) 
            : base(configForm)
        {}

        /// <summary>
        /// Each call adds another subscription, so calling it twice without UnRegisterEventHandlers
        /// in between makes every handler run twice per event.
        /// </summary>
        public override void RegisterEventHandlers()
        {
            ConfigForm.numPortLDAP.ValueChanged += NumPortLDAP_ValueChanged;
            ConfigForm.numPortGC.ValueChanged += NumPortGC_ValueChanged;
            ConfigForm.numPortLDAPSSL.ValueChanged += NumPortLDAPSSL_ValueChanged;
            ConfigForm.numPortGCSSL.ValueChanged += NumPortGCSSL_ValueChanged;
            ConfigForm.cbEnableLDAPSSL.CheckedChanged += CbEnableLDAPSSL_CheckedChanged;
            ConfigForm.btnADClearCredentials.Click += BtnADClearCredentials_Click;
        }

        public override void UnRegisterEventHandlers()
        {
            ConfigForm.numPortLDAP.ValueChanged -= NumPortLDAP_ValueChanged;
            ConfigForm.numPortGC.ValueChanged -= NumPortGC_ValueChanged;  
            ConfigForm.numPortLDAPSSL.ValueChanged -= NumPortLDAPSSL_ValueChanged;
            ConfigForm.numPortGCSSL.ValueChanged -= NumPortGCSSL_ValueChanged;  
            ConfigForm.cbEnableLDAPSSL.CheckedChanged -= CbEnableLDAPSSL_CheckedChanged;
            ConfigForm.btnADClearCredentials.Click -= BtnADClearCredentials_Click;
        }

        public override void Initialize() => base.Initialize();

        public override void Refresh()
        {
            _refreshInProgress = true;
            ConfigForm.numPortLDAP.Value = zentenix.lapsui.configuration.ActiveDirectory.LDAPPort;
            ConfigForm.numPortGC.Value = zentenix.lapsui.configuration.ActiveDirectory.GlobalCatalogPort;
            ConfigForm.numPortLDAPSSL.Value = zentenix.lapsui.configuration.ActiveDirectory.LDAPPortSSL;
            ConfigForm.numPortGCSSL.Value = zentenix.lapsui.configuration.ActiveDirectory.GlobalCatalogPortSSL;
            ConfigForm.cbEnableLDAPSSL.Checked = zentenix.lapsui.configuration.ActiveDirectory.EnableLDAPSSL;
            // The button is reset to disabled first so it reflects only the current credential
            // state, not what an earlier Refresh found.
            ConfigForm.btnADClearCredentials.Enabled = false;

            if (zentenix.lapsui.configuration.ActiveDirectory.LDAPCredentialsSet())
                ConfigForm.btnADClearCredentials.Enabled = true;

            _refreshInProgress = false;
        }

        private void NumPortLDAP_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            // The NumericUpDown value is a decimal; the cast to int drops any fractional part
            // before it is stored.
            zentenix.lapsui.configuration.ActiveDirectory.LDAPPort = (int)ConfigForm.numPortLDAP.Value;
            ServiceRestartRequired = true;
        }

        private void NumPortGC_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            zentenix.lapsui.configuration.ActiveDirectory.GlobalCatalogPort = (int)ConfigForm.numPortGC.Value;
            ServiceRestartRequired = true;
        }

        private void NumPortLDAPSSL_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            zentenix.lapsui.configuration.ActiveDirectory.LDAPPortSSL = (int)ConfigForm.numPortLDAPSSL.Value;
            ServiceRestartRequired = true;
        }

        private void NumPortGCSSL_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            zentenix.lapsui.configuration.ActiveDirectory.GlobalCatalogPortSSL = (int)ConfigForm.numPortGCSSL.Value;
            ServiceRestartRequired = true;
        }

        private void CbEnableLDAPSSL_CheckedChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            zentenix.lapsui.configuration.ActiveDirectory.EnableLDAPSSL = ConfigForm.cbEnableLDAPSSL.Checked;
            ServiceRestartRequired = true;
        }

        private void BtnADClearCredentials_Click(object sender, System.EventArgs e)
        {
            // Returns unless the last Refresh found stored credentials and enabled the button.
            if (!ConfigForm.btnADClearCredentials.Enabled) return;

            if (MessageBox.Show("Are you sure you wish to clear the stored credentials? This cannot be undone.", "Are you sure?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // Runs only after a Yes answer: the credentials are removed, then Refresh re-reads
                // every setting and sets the button from LDAPCredentialsSet again.
                zentenix.lapsui.configuration.ActiveDirectory.ClearLAPSUsernameAndPassword();
                Refresh();
                ServiceRestartRequired = true;
            }
        }
    }
}
