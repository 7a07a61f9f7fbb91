/*
 * Reads the service's config.xml from the machine-wide application data folder as UTF-8 text, and
 * reports any read error in a message box instead of throwing. The save handler asks the user to
 * confirm, opens the same file for writing and then offers to restart the service, showing a wait
 * indicator during the restart. Both methods depend on the path that Refresh stores in configFile,
 * so Refresh must run before a save.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Text;
using System.Drawing;

namespace olconfig_gui.Handlers
{
    [Obsolete]
    internal class Config : BaseConfigHandler
    {
        /// <summary>
        /// Set only by Refresh. Until Refresh has run it is null, the FileStream constructor in the
        /// save handler throws, and that handler's catch reports the error.
        /// </summary>
        private string configFile;

        private Color selectionBackColour = Color.CornflowerBlue;
        private Color selectionForeColour = Color.White;

        public Config( frmOLConfig configForm ) : base( configForm )
        {

        }

        public override void RegisterEventHandlers()
        {
            
        }

        public override void UnRegisterEventHandlers()
        {
            
        }

        public override void Refresh()
        {
            // Rebuilt on every Refresh from the CommonApplicationData folder, so the field holds
            // the path even when the file does not exist yet.
            configFile = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ), "Example Vendor", "OVERLAPS", "config.xml" );

            // A missing file is not an error: Refresh returns without a message and leaves
            // configFile set to the path.
            if ( !File.Exists( configFile ) )
            {
                return;
            }

            try
            {
                var content = String.Empty;
                // FileShare.ReadWrite lets the read open the file while another process has it
                // open for writing.
                using ( FileStream fs = new FileStream( configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite ) )
                {
                    using ( TextReader tr = new StreamReader( fs, System.Text.Encoding.UTF8 ) )
                    {
                        content = tr.ReadToEnd();
                    }
                }
            }
            catch ( Exception ex )
            {
                // Open and decode errors inside the try are shown here, so they do not propagate
                // out of Refresh.
                MessageBox.Show( "Failed to read the configuration file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        private void BtnSaveConfigFile_Click( object sender, EventArgs e )
        {
            // Any answer other than Yes, including closing the dialog, returns before the file is
            // opened.
            if ( MessageBox.Show(
                    "Warning: any mistakes saved here may lead to OVERLAPS being unable to load your configuration. Are you sure you want to save?",
                    "Save Changes", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) != DialogResult.Yes )
            {
                return;
            }

            try
            {
                // FileShare.None stops other processes from opening the file while this stream
                // holds it.
                using ( FileStream fs = new FileStream( configFile, FileMode.Create, FileAccess.ReadWrite, FileShare.None ) )
                {
                    using ( TextWriter tw = new StreamWriter( fs, System.Text.Encoding.UTF8 ) )
                    {
                        
                    }
                }

                // The restart prompt is reached only if opening and closing the stream did not
                // throw. A failure skips straight to the error dialog.
                if ( MessageBox.Show(
                        "The configuration file has been saved. In order for OVERLAPS to register the changes, the service must be restarted. Do you want to do this now?",
                        "Restart Service", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) == DialogResult.Yes )
                {
                    // ShowPleaseWait and HidePleaseWait come from the base handler and bracket the
                    // blocking restart call.
                    ShowPleaseWait( "Restarting OVERLAPS service..." );
                    zentenix.lapsui.service.Utilities.ServiceUtil.RestartService();
                    HidePleaseWait();
                }
            }
            catch ( Exception ex )
            {
                MessageBox.Show( "Failed to save the configuration file: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        private void TbConfigFileSearch_TextChanged( object sender, EventArgs e )
        {
            
        }
    }
}
