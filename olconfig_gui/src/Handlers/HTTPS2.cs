/*
 * Manages the HTTPS certificate bindings that belong to the service, shown in the form's binding
 * grid. Refresh queries the IP-address and SNI (hostname) binding stores. It keeps only entries
 * whose AppId matches the current GUID, and also the legacy GUID when the checkbox asks for it. It
 * writes one grid row per binding and sets button state from the HTTPS hosting setting read
 * through PublicHostSettings. Add opens a modal dialog, delete removes the selected rows' bindings
 * one at a time, and both end by calling Refresh. Toggle flips the HTTPS setting and offers a
 * service restart. The legacy checkbox stores its state in a field that Refresh reads.
 */
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system.Network.HttpApi;
using olconfig_gui.Modals;
using System;
using System.Collections.Generic;
using System.Security;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class HTTPS2 : BaseConfigHandler
    {
        #region Constants
        /// <summary>
        /// Labels written to the grid's colType column. The delete handler compares against the IP
        /// label to choose a store, so any other value, including the Host label, is deleted as an
        /// SNI binding.
        /// </summary>
        private const string CERT_BINDING_TYPE_IP       = "IP";
        private const string CERT_BINDING_TYPE_HOSTNAME = "Host";
        #endregion Constants

        public HTTPS2( frmOLConfig configForm ) : base( configForm )
        {
        }

        public override void RegisterEventHandlers()
        {
            // Each subscription has a matching removal in UnRegisterEventHandlers. Adding one
            // without the other would leave a handler attached twice after the handlers are
            // registered again.
            base.ConfigForm.btnHTTPSNewBinding.Click     += BtnHTTPSNewBinding_Click;
            base.ConfigForm.btnHTTPSDeleteBinding.Click  += BtnHTTPSDeleteBinding_Click;
            base.ConfigForm.btnHTTPSToggleStatus.Click   += BtnHTTPSToggleStatus_Click;
            base.ConfigForm.cbHTTPSIncludeLegacy.CheckedChanged += CbHTTPSIncludeLegacy_CheckedChanged;
            base.ConfigForm.lblHTTPSLegacyExplain.Click += LblHTTPSLegacyExplain_Click;
        }

        public override void UnRegisterEventHandlers()
        {
            base.ConfigForm.btnHTTPSNewBinding.Click     -= BtnHTTPSNewBinding_Click;
            base.ConfigForm.btnHTTPSDeleteBinding.Click  -= BtnHTTPSDeleteBinding_Click;
            base.ConfigForm.btnHTTPSToggleStatus.Click   -= BtnHTTPSToggleStatus_Click;
            base.ConfigForm.cbHTTPSIncludeLegacy.CheckedChanged -= CbHTTPSIncludeLegacy_CheckedChanged;
            base.ConfigForm.lblHTTPSLegacyExplain.Click -= LblHTTPSLegacyExplain_Click;
        }

        private void LblHTTPSLegacyExplain_Click( object sender, EventArgs e )
        {
            MessageBox.Show(
                "Some older versions of OVERLAPS used a different Globally Unique Identifier (GUID), which is used to identify certificates that are bound to it. Checking this option allows searching for these as well as the current version." +
                Environment.NewLine +
                Environment.NewLine +
                "Note that bindings created with the legacy GUID will still work as it is only used as a label for identification purposes, this option is included only for cases where your certificate bindings are not showing in the list.",
                "Legacy Bindins Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Chooses whether Refresh also collects legacy-GUID bindings. It starts false and changes
        /// only in the checkbox handler, which then refreshes.
        /// </summary>
        bool includeLegacyBindingsInRefresh = false;
        public override void Refresh()
        {
            // Delete and toggle start disabled and are switched on below only when bindings exist
            // or HTTPS is on; New stays available in every case.
            base.ConfigForm.btnHTTPSNewBinding.Enabled    = true;
            base.ConfigForm.btnHTTPSDeleteBinding.Enabled = false;
            base.ConfigForm.btnHTTPSToggleStatus.Enabled  = false;

            // The Legacy column is visible only while legacy bindings are being queried, since
            // only then can a row be marked Y.
            base.ConfigForm.dgvHTTPBindings.Columns["colLegacy"].Visible = includeLegacyBindingsInRefresh;

            // Rows are rebuilt from scratch each time, so rows for bindings deleted elsewhere
            // disappear.
            base.ConfigForm.dgvHTTPBindings.Rows.Clear();
            var bindingInfos = getExistingBindings( includeLegacyBindingsInRefresh );
            if ( bindingInfos.Count > 0 )
            {
                foreach ( var binding in bindingInfos )
                {
                    string hostname = null;
                    string bindingType = null;
                    // Port, Hash and AppId come from the CertificateBindingInfo base, while the
                    // address comes from IPAddress or Host depending on the subtype. A binding of
                    // neither subtype still gets a row, with empty hostname and type cells.
                    if ( binding is IPAddressBinding.SslCertificateInfo )
                    {
                        var ipInfo = binding as IPAddressBinding.SslCertificateInfo;

                        if ( ipInfo == null )
                        {
                            continue;
                        }

                        hostname    = ipInfo.IPAddress;
                        bindingType = CERT_BINDING_TYPE_IP;
                    }
                    else if ( binding is ServerNameIndication.SslSniInfo )
                    {
                        var sniInfo = binding as ServerNameIndication.SslSniInfo;

                        if ( sniInfo == null )
                        {
                            continue;
                        }

                        hostname    = sniInfo.Host;
                        bindingType = CERT_BINDING_TYPE_HOSTNAME;
                    }

                    // Add the row
                    var rIdx = base.ConfigForm.dgvHTTPBindings.Rows.Add();
                    base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Tag = binding;
                    // The delete handler rebuilds each binding from the colHostname, colPort and
                    // colType cells, so these cells must keep the values set here.
                    base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Cells[ "colHostname" ].Value = hostname;
                    base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Cells[ "colPort" ].Value = binding.Port;
                    base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Cells[ "colType" ].Value = bindingType;
                    base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Cells[ "colCertHash" ].Value = binding.Hash;
                    // A row is flagged Y when its AppId equals the legacy GUID, compared
                    // case-insensitively; rows with the current GUID leave the cell empty. This
                    // string must stay equal to the legacy GUID in getExistingBindings.
                    if ( string.Compare( binding.AppId, "7c492133-379e-4918-82c3-1d8d2f9bee3a", ignoreCase:true ) == 0 )
                    {
                        base.ConfigForm.dgvHTTPBindings.Rows[ rIdx ].Cells[ "colLegacy" ].Value = "Y";
                    }
                }

                // Delete is enabled once at least one row exists; the delete handler still checks
                // the selection itself.
                base.ConfigForm.btnHTTPSDeleteBinding.Enabled = true;
            }

            base.ConfigForm.dgvHTTPBindings.Sort(
                base.ConfigForm.dgvHTTPBindings.Columns[ "colHostname" ], System.ComponentModel.ListSortDirection.Ascending );

            // query the registry to see if HTTPS hosting is enabled or not.
            PublicHostSettings phs = new PublicHostSettings();
            bool supported = false;
            bool enabled = false;
            phs.GetCommunicationSecurity( ref supported, ref enabled );
            // When HTTPS is on, the toggle is always usable so it can be turned off. When HTTPS is
            // off, the toggle is enabled only if at least one matching binding was found.
            if ( enabled )
            {
                base.ConfigForm.btnHTTPSToggleStatus.Text = "Disable OVERLAPS HTTPS";
                base.ConfigForm.btnHTTPSToggleStatus.Enabled = true;
            }
            else
            {
                base.ConfigForm.btnHTTPSToggleStatus.Text = "Enable OVERLAPS HTTPS";
                if ( bindingInfos.Count > 0 )
                {
                    base.ConfigForm.btnHTTPSToggleStatus.Enabled = true;
                }
            }
        }

        private void BtnHTTPSNewBinding_Click( object sender, EventArgs e )
        {
            using ( var f = new frmAddCertBinding() )
            {
                // Only an OK result refreshes the grid; cancelling leaves the grid as it was.
                if ( f.ShowDialog( ConfigForm ) == DialogResult.OK )
                {
                    Refresh();
                }
            }
        }

        private void BtnHTTPSDeleteBinding_Click( object sender, EventArgs e )
        {
            // Get the selected rows
            if ( ConfigForm.dgvHTTPBindings.SelectedRows == null ||
                ConfigForm.dgvHTTPBindings.SelectedRows.Count == 0 )
            {
                MessageBox.Show( "No bindings selected to delete.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return;
            }

            // Each tuple holds the host, the port, and whether the binding is an IP binding. The
            // values are copied out of the grid before the confirmation, so what gets deleted is
            // what the prompt listed.
            List<Tuple<string, int, bool>> bindingsToRemove = new List<Tuple<string /*host*/, int /*port*/, bool /*isIP (false = SNI)*/>>();

            string confirmDelete = "Are you sure you want to remove the following bindings?" + Environment.NewLine;
            foreach ( DataGridViewRow row in ConfigForm.dgvHTTPBindings.SelectedRows )
            {
                string hostname = row.Cells[ "colHostname" ].Value as string;
                // The direct cast assumes colPort holds a boxed int, as written by Refresh.
                int port = (int)row.Cells[ "colPort" ].Value;
                // Each selected row adds one tab-indented hostname:port line to the prompt.
                confirmDelete += ( $"\t{hostname}:{port.ToString()}" + Environment.NewLine );

                // Any type other than the IP label, including a null cell, is sent to the SNI
                // store.
                if ( row.Cells[ "colType" ].Value as string == CERT_BINDING_TYPE_IP )
                {
                    bindingsToRemove.Add( new Tuple<string, int, bool>( hostname, port, true ) );
                }
                else
                {
                    bindingsToRemove.Add( new Tuple<string, int, bool>( hostname, port, false ) );
                }
            }

            if ( MessageBox.Show( confirmDelete, "Confirm Deletion", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) != DialogResult.Yes )
            {
                return;
            }

            // Each deletion is attempted on its own; a failure is logged and counted, and the loop
            // moves on to the next binding.
            int countSuccess = 0;
            int countFailed = 0;
            foreach ( var item in bindingsToRemove )
            {
                try
                {
                    if ( item.Item3 ) // IP binding
                    {
                        Log.Write( $"Deleting IP certificate binding {item.Item1}:{item.Item2}.", LogCat.Info );
                        // Delete the binding
                        IPAddressBinding.DeleteCertificateBinding( item.Item1, item.Item2 );
                    }
                    else
                    {
                        Log.Write( $"Deleting Hostname certificate binding {item.Item1}:{item.Item2}.", LogCat.Info );
                        // Delete the binding
                        ServerNameIndication.DeleteCertificateBinding( item.Item1, item.Item2 );
                    }

                    countSuccess++;
                }
                catch ( Exception ex )
                {
                    Log.WriteException( $"Failed to delete certificate binding for {item.Item1}:{item.Item2}.", ex );

                    countFailed++;
                }
            }

            // Every selected row ends up counted as either a success or a failure, and at least
            // one row is selected, so the final else means all deletions failed. For example, 2
            // successes and 1 failure show Partial Success.
            if ( countFailed == 0 && countSuccess > 0 )
            {
                MessageBox.Show(
                    "The selected bindings have been deleted.",
                    "Success", MessageBoxButtons.OK, MessageBoxIcon.Information );
            }
            else if ( countFailed > 0 && countSuccess > 0 )
            {
                MessageBox.Show(
                    "Some of the selected bindings could not be deleted. Check the \"olconfig.log\" file for more information.", 
                    "Partial Success", MessageBoxButtons.OK, MessageBoxIcon.Warning );
            }
            else
            {
                MessageBox.Show(
                    "The selected bindings could not be deleted. Check the \"olconfig.log\" file for more information.", 
                    "Failed", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }

            // Refresh
            Refresh();
        }

        /// <summary>
        /// Reads the current setting fresh instead of trusting the button text, then writes the
        /// opposite value and passes supported back unchanged. The button text is set directly here
        /// rather than through Refresh.
        /// </summary>
        private void BtnHTTPSToggleStatus_Click( object sender, EventArgs e )
        {
            // first find out if it's enabled, then do the opposite
            PublicHostSettings phs = new PublicHostSettings();
            bool supported = false;
            bool enabled = false;
            phs.GetCommunicationSecurity( ref supported, ref enabled );
            if( enabled )
            {
                phs.SetCommunicationSecurity( supported, false );
                
                ConfigForm.btnHTTPSToggleStatus.Text = "Enable OVERLAPS HTTPS";

                if ( MessageBox.Show(
                   "HTTPS hosting has been disabled in OVERLAPS, this requires a service restart. Do you want to do this now?",
                   "Restart Service?", MessageBoxButtons.YesNo, MessageBoxIcon.Question
                   ) == DialogResult.Yes )
                {
                    // Declining the restart leaves the new setting stored, but, as the prompt
                    // says, it needs a service restart.
                    ShowPleaseWait( "Restarting OVERLAPS Service..." );
                    ServiceUtil.RestartService();
                    HidePleaseWait();
                }
            }
            else
            {
                phs.SetCommunicationSecurity( supported, true );

                ConfigForm.btnHTTPSToggleStatus.Text = "Disable OVERLAPS HTTPS";

                if ( MessageBox.Show(
                   "HTTPS hosting has been enabled in OVERLAPS, this requires a service restart. Do you want to do this now?",
                   "Restart Service?", MessageBoxButtons.YesNo, MessageBoxIcon.Question
                   ) == DialogResult.Yes )
                {
                    ShowPleaseWait( "Restarting OVERLAPS Service..." );
                    ServiceUtil.RestartService();
                    HidePleaseWait();
                }
            }
        }

        /// <summary>
        /// Braces are stripped before parsing, and each GUID is passed on as Guid.ToString(), which
        /// gives the lowercase hyphenated form without braces. The legacy id is passed only when
        /// includeLegacy is true; otherwise null turns off the legacy match.
        /// </summary>
        private IReadOnlyList<CertificateBindingInfo> getExistingBindings( bool includeLegacy )
        {
            var applicationGuid = Guid.Parse( "{4e893f69-206d-49e3-af7e-5813a2cf0281}".Replace( "{", string.Empty ).Replace( "}", string.Empty ) );

            // GUID changed in older versions of OVERLAPS, this is used to identify the certificate bindings
            Guid? legacyApplicationGuid = Guid.Parse( "{7c492133-379e-4918-82c3-1d8d2f9bee3a}".Replace( "{", string.Empty ).Replace( "}", string.Empty ) );
            
            return getExistingBindings( applicationGuid.ToString(), includeLegacy ? legacyApplicationGuid.ToString() : null );
        }

        /// <summary>
        /// IP bindings are read first, then SNI bindings, in separate try blocks, so a failure in
        /// one store is logged and the other store is still read. The returned list may be partial
        /// or empty, but it is never null. A binding that matches the current id takes the first
        /// branch, so it is added only once.
        /// </summary>
        private IReadOnlyList<CertificateBindingInfo> getExistingBindings( string applicationId, string legacyApplicationId )
        {
            List<CertificateBindingInfo> result = new List<CertificateBindingInfo>();

            try
            {
                Log.Write( "Looking for existing IP certificate bindings...", LogCat.Debug );
                var ipBindings = IPAddressBinding.QueryCertificateBindings();
                // A null or empty query result is skipped without an error.
                if ( ipBindings != null && ipBindings.Count > 0 )
                {
                    foreach ( var binding in ipBindings )
                    {
                        if ( string.Compare( binding.AppId, applicationId, ignoreCase: true ) == 0 )
                        {
                            Log.Write( $"Found IP binding for {binding.IPAddress}:{binding.Port}, application id: {binding.AppId}, thumbprint: {binding.Hash}", LogCat.Debug );
                            result.Add( binding );
                        }
                        else if ( legacyApplicationId != null && string.Compare( binding.AppId, legacyApplicationId, ignoreCase: true ) == 0 )
                        {
                            Log.Write( $"Found Legacy IP binding for {binding.IPAddress}:{binding.Port}, application id: {binding.AppId}, thumbprint: {binding.Hash}", LogCat.Debug );
                            result.Add( binding );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Log.WriteException( "Exception while querying existing IP bindings.", ex );
            }

            try
            {
                Log.Write( "Looking for existing SNI certificate bindings...", LogCat.Debug );
                var sniBindings = ServerNameIndication.QueryCertificateBindings();
                if ( sniBindings != null && sniBindings.Count > 0 )
                {
                    foreach ( var binding in sniBindings )
                    {
                        if ( string.Compare( binding.AppId, applicationId, ignoreCase: true ) == 0 )
                        {
                            Log.Write( $"Found SNI binding for {binding.Host}:{binding.Port}, application id: {binding.AppId}, thumbprint: {binding.Hash}", LogCat.Debug );
                            result.Add( binding );
                        }
                        else if ( legacyApplicationId != null && string.Compare( binding.AppId, legacyApplicationId, ignoreCase: true ) == 0 )
                        {
                            Log.Write( $"Found Legacy SNI binding for {binding.Host}:{binding.Port}, application id: {binding.AppId}, thumbprint: {binding.Hash}", LogCat.Debug );
                            result.Add( binding );
                        }
                    }
                }
            }
            catch ( Exception ex )
            {
                Log.WriteException( "Exception while querying existing SNIs.", ex );
            }

            return result;
        }

        private void CbHTTPSIncludeLegacy_CheckedChanged( object sender, EventArgs e )
        {
            // The field must be set before Refresh runs, because Refresh reads it both for the
            // column visibility and for the query.
            includeLegacyBindingsInRefresh = base.ConfigForm.cbHTTPSIncludeLegacy.Checked;
            Refresh();
        }
    }
}
