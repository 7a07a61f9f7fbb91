/*
 * Registers, removes and reports the Kerberos service principal names of the service for HTTP and
 * HTTPS. GetHostnameAndAccount fills empty hostname and account boxes with defaults and returns
 * their text. Refresh uses those values to read the SPN status through ServicePrincipalName and
 * reads the HTTPS hosting setting through PublicHostSettings. From these it sets the status texts
 * and decides which enable and disable buttons are usable. Each of the four action buttons calls
 * one register or unregister method with the same hostname and account, and refreshes only when
 * that call returns true.
 */
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system.Network;
using System;
using System.Security;
using System.Security.Principal;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class Kerberos : BaseConfigHandler
    {
        public Kerberos( frmOLConfig configForm ) : base( configForm )
        {
        }

        public override void RegisterEventHandlers()
        {
            // Kept in step with UnRegisterEventHandlers, which removes the same five handlers.
            base.ConfigForm.btnKerberosRefresh.Click += BtnKerberosRefresh_Click;
            base.ConfigForm.btnEnableKerberosHTTP.Click += BtnEnableKerberosHTTP_Click;
            base.ConfigForm.btnDisableKerberosHTTP.Click += BtnDisableKerberosHTTP_Click;
            base.ConfigForm.btnEnableKerberosHTTPS.Click += BtnEnableKerberosHTTPS_Click;
            base.ConfigForm.btnDisableKerberosHTTPS.Click += BtnDisableKerberosHTTPS_Click;
        }

        public override void UnRegisterEventHandlers()
        {
            base.ConfigForm.btnKerberosRefresh.Click -= BtnKerberosRefresh_Click;
            base.ConfigForm.btnEnableKerberosHTTP.Click -= BtnEnableKerberosHTTP_Click;
            base.ConfigForm.btnDisableKerberosHTTP.Click -= BtnDisableKerberosHTTP_Click;
            base.ConfigForm.btnEnableKerberosHTTPS.Click -= BtnEnableKerberosHTTPS_Click;
            base.ConfigForm.btnDisableKerberosHTTPS.Click -= BtnDisableKerberosHTTPS_Click;
        }

        private void BtnKerberosRefresh_Click( object sender, EventArgs e )
        {
            Refresh();
        }

        /// <summary>
        /// Defaults are written back into the text boxes, so the user sees the values actually used
        /// and can edit them. Text the user has entered is never replaced, because only blank or
        /// whitespace boxes are filled.
        /// </summary>
        private void GetHostnameAndAccount( out string hostname, out string serviceAccount )
        {
            // We use the local computer name because services should only be registered (for Kerberos over HTTP/HTTPS)
            // on the local computer.
            if ( string.IsNullOrWhiteSpace( ConfigForm.tbKerberosHostname.Text ) )
            {
                ConfigForm.tbKerberosHostname.Text = Environment.MachineName;
            }

            if ( string.IsNullOrWhiteSpace( ConfigForm.tbKerberosAccount.Text ) )
            {
                // Fallback used when the service key or its ObjectName value cannot be read, or
                // when the service runs as LocalSystem.
                string defaultServiceAccount = "NT AUTHORITY\\SYSTEM";

                // We use the account OVERLAPS is running as. Typically, this will be LOCAL\SYSTEM, but could also be
                // a service account.
                string serviceName = "OVERLAPSProTrial";

                try
                {
                    // Reads the service's logon account from its ObjectName value under the HKLM
                    // Services key.
                    using ( Microsoft.Win32.RegistryKey localKey = Microsoft.Win32.RegistryKey.OpenBaseKey( Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default ) )
                    {
                        using ( Microsoft.Win32.RegistryKey key = localKey.OpenSubKey( $"SYSTEM\\CurrentControlSet\\Services\\{serviceName}" ) )
                        {
                            // If the service key is absent, OpenSubKey returns null and this line
                            // throws; the catch then restores the SYSTEM default.
                            string serviceRunningAs = (string)key.GetValue( "ObjectName", null );

                            // LocalSystem is matched case-insensitively and left mapped to NT
                            // AUTHORITY\SYSTEM. Any other non-blank value, such as a named service
                            // account, is used as it stands.
                            if ( !string.IsNullOrWhiteSpace( serviceRunningAs ) &&
                                string.Compare( serviceRunningAs, "LocalSystem", true ) != 0 )
                            {
                                defaultServiceAccount = serviceRunningAs;
                            }
                        }
                    }
                }
                catch ( Exception )
                {
                    defaultServiceAccount = "NT AUTHORITY\\SYSTEM";
                }

                ConfigForm.tbKerberosAccount.Text = defaultServiceAccount;
            }

            // Values are read back from the boxes without trimming, so padded user input is passed
            // on unchanged.
            hostname = ConfigForm.tbKerberosHostname.Text;
            serviceAccount = ConfigForm.tbKerberosAccount.Text;
        }
        /// <summary>
        /// Every button is disabled first and only the ones that fit the read state are switched
        /// back on. A throw from the SPN lookup is shown and leaves only Refresh enabled.
        /// </summary>
        public override void Refresh()
        {
            ConfigForm.btnEnableKerberosHTTP.Enabled = false;
            ConfigForm.btnDisableKerberosHTTP.Enabled = false;
            ConfigForm.btnEnableKerberosHTTPS.Enabled = false;
            ConfigForm.btnDisableKerberosHTTPS.Enabled = false;
            ConfigForm.gbKerberosHTTPS.Enabled = false;
            ConfigForm.btnKerberosRefresh.Enabled = false;

            string hostname      = null;
            string serviceAccount = null;
            // Runs before the SPN lookup, so the boxes are filled even when the lookup then
            // throws.
            GetHostnameAndAccount( out hostname, out serviceAccount );

            zentenix.system.Network.ServicePrincipalName spn = null;

            // Read in Kerberos status
            spn = new zentenix.system.Network.ServicePrincipalName();
            bool enabledHTTP = false;
            bool enabledHTTPS = false;
            try
            {
                // This call takes the account before the hostname, while the register and
                // unregister calls below take the hostname first.
                spn.GetKerberosStatus( serviceAccount, hostname, out enabledHTTP, out enabledHTTPS );
            }
            catch ( Exception ex )
            {
                ConfigForm.btnKerberosRefresh.Enabled = true;
                System.Windows.Forms.MessageBox.Show( "An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                return;
            }

            PublicHostSettings phs = new PublicHostSettings();
            bool isHTTPS_Supported = false;
            bool isHTTPS_Enabled = false;
            // Only the enabled flag is used below to decide whether HTTPS SPN state is shown.
            phs.GetCommunicationSecurity( ref isHTTPS_Supported, ref isHTTPS_Enabled );

            if ( enabledHTTP )
            {
                ConfigForm.tbKerberosStatusHTTP.Text = "Kerberos for HTTP is ENABLED.";
                ConfigForm.btnDisableKerberosHTTP.Enabled = true;
            }
            else
            {
                ConfigForm.tbKerberosStatusHTTP.Text = "Kerberos for HTTP is DISABLED.";
                ConfigForm.btnEnableKerberosHTTP.Enabled = true;
            }

            // With HTTPS hosting off, the HTTPS group box stays disabled and neither HTTPS button
            // is enabled, whatever enabledHTTPS says.
            if ( isHTTPS_Enabled )
            {
                ConfigForm.gbKerberosHTTPS.Enabled = true;

                if ( enabledHTTPS )
                {
                    ConfigForm.tbKerberosStatusHTTPS.Text = "Kerberos for HTTPS is ENABLED.";
                    ConfigForm.btnDisableKerberosHTTPS.Enabled = true;
                }
                else
                {
                    ConfigForm.tbKerberosStatusHTTPS.Text = "Kerberos for HTTPS is DISABLED.";
                    ConfigForm.btnEnableKerberosHTTPS.Enabled = true;
                }
            }
            else
            {
                ConfigForm.tbKerberosStatusHTTPS.Text = "HTTPS is not configured.";
            }

            ConfigForm.btnKerberosRefresh.Enabled = true;
        }

        /// <summary>
        /// All four action handlers follow this shape: resolve the hostname and account, call one
        /// ServicePrincipalName method, refresh on true, and otherwise show a fixed failure
        /// message. An ApplicationException shows its own message alone; any other exception is
        /// prefixed with "An error occurred:".
        /// </summary>
        private void BtnEnableKerberosHTTP_Click( object sender, EventArgs e )
        {
            // Pull down hostname, if its not specified it will need the local computer name
            string hostname = null;
            string serviceAccount = null;
            GetHostnameAndAccount( out hostname, out serviceAccount );

            var spn = new zentenix.system.Network.ServicePrincipalName();
            try
            {
                bool success = spn.RegisterKerberosOverHTTP( hostname, serviceAccount );
                if ( success )
                {
                    // Refresh re-reads the status instead of flipping the buttons locally, so the
                    // display follows what GetKerberosStatus reports.
                    Refresh();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show( "Kerberos could not be enabled for HTTP connections.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            catch ( ApplicationException aex )
            {
                // ApplicationException has to be caught before Exception, because a catch after a
                // general Exception catch would not compile.
                System.Windows.Forms.MessageBox.Show( aex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            catch ( Exception ex )
            {
                System.Windows.Forms.MessageBox.Show( "An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        /// <summary>
        /// Refresh enables this button only while the HTTP status reads enabled.
        /// </summary>
        private void BtnDisableKerberosHTTP_Click( object sender, EventArgs e )
        {
            // Pull down hostname, if its not specified it will need the local computer name
            string hostname = null;
            string serviceAccount = null;
            GetHostnameAndAccount( out hostname, out serviceAccount );

            var spn = new zentenix.system.Network.ServicePrincipalName();
            try
            {
                bool success = spn.UnregisterKerberosOverHTTP( hostname, serviceAccount );
                if ( success )
                {
                    Refresh();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show( "Kerberos could not be disabled for HTTP connections.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            catch ( ApplicationException aex )
            {
                System.Windows.Forms.MessageBox.Show( aex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            catch ( Exception ex )
            {
                System.Windows.Forms.MessageBox.Show( "An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        /// <summary>
        /// Refresh enables this button only when HTTPS hosting is on and the HTTPS status reads
        /// disabled.
        /// </summary>
        private void BtnEnableKerberosHTTPS_Click( object sender, EventArgs e )
        {
            // Pull down hostname, if its not specified it will need the local computer name
            string hostname = null;
            string serviceAccount = null;
            GetHostnameAndAccount( out hostname, out serviceAccount );

            var spn = new zentenix.system.Network.ServicePrincipalName();
            try
            {
                bool success = spn.RegisterKerberosOverHTTPS( hostname, serviceAccount );
                if ( success )
                {
                    Refresh();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show( "Kerberos could not be enabled for HTTPS connections.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            catch ( ApplicationException aex )
            {
                System.Windows.Forms.MessageBox.Show( aex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            catch ( Exception ex )
            {
                System.Windows.Forms.MessageBox.Show( "An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        /// <summary>
        /// Refresh enables this button only when HTTPS hosting is on and the HTTPS status reads
        /// enabled.
        /// </summary>
        private void BtnDisableKerberosHTTPS_Click( object sender, EventArgs e )
        {
            // Pull down hostname, if its not specified it will need the local computer name
            string hostname = null;
            string serviceAccount = null;
            GetHostnameAndAccount( out hostname, out serviceAccount );

            var spn = new zentenix.system.Network.ServicePrincipalName();
            try
            {
                bool success = spn.UnregisterKerberosOverHTTPS( hostname, serviceAccount );
                if ( success )
                {
                    Refresh();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show( "Kerberos could not be disabled for HTTPS connections.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
                }
            }
            catch ( ApplicationException aex )
            {
                System.Windows.Forms.MessageBox.Show( aex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
            catch ( Exception ex )
            {
                System.Windows.Forms.MessageBox.Show( "An error occurred: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }
    }
}
