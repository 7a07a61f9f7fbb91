/*
 * Runs the tools page. It shows whether the background service is installed and running, lets the
 * user start, restart or stop it, and opens the log files and the configuration folder. Refresh
 * queries the service state and enables only the buttons that fit it. Each service button runs its
 * action and then calls Refresh, so the page shows the new state. The log buttons open a file from
 * the configuration directory in the Windows folder's notepad.exe.
 */
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class Tools : BaseConfigHandler
    {

        public Tools(frmOLConfig configForm) : base(configForm)
        {
        }

        /// <summary>
        /// RegisterEventHandlers and UnRegisterEventHandlers must attach and detach the same six
        /// click handlers.
        /// </summary>
        public override void RegisterEventHandlers()
        {

            ConfigForm.btnOpenConfigDir.Click += BtnOpenConfigDir_Click;
            ConfigForm.btnOpenDBUpgradeLog.Click += BtnOpenDBUpgradeLog_Click;
            ConfigForm.btnOpenMainLog.Click += BtnOpenMainLog_Click;
            
            ConfigForm.btnServiceStart.Click += BtnServiceStart_Click;
            ConfigForm.btnServiceRestart.Click += BtnServiceRestart_Click;
            ConfigForm.btnServiceStop.Click += BtnServiceStop_Click;

        }

        public override void UnRegisterEventHandlers()
        {

            ConfigForm.btnOpenConfigDir.Click -= BtnOpenConfigDir_Click;
            ConfigForm.btnOpenDBUpgradeLog.Click -= BtnOpenDBUpgradeLog_Click;
            ConfigForm.btnOpenMainLog.Click -= BtnOpenMainLog_Click;

            ConfigForm.btnServiceStart.Click -= BtnServiceStart_Click;
            ConfigForm.btnServiceRestart.Click -= BtnServiceRestart_Click;
            ConfigForm.btnServiceStop.Click -= BtnServiceStop_Click;

        }

        public override void Refresh()
        {

            ShowPleaseWait("Getting service status...");

            // All three buttons start disabled, so only the branch that matches the state turns
            // any back on.
            ConfigForm.btnServiceStart.Enabled = false;
            ConfigForm.btnServiceRestart.Enabled = false;
            ConfigForm.btnServiceStop.Enabled = false;

            var isInstalled = false;
            var isUp = false;
            // Both flags start false and are filled in by ServiceStatus. "Not installed" is
            // checked first, so a missing service leaves every service button disabled whatever
            // the running flag says.
            ServiceUtil.ServiceStatus(ref isInstalled, ref isUp);
            if (!isInstalled)
            {
                ConfigForm.tbServiceStatus.Text = "OVERLAPS service is NOT INSTALLED.";
            }
            else if (isUp)
            {
                ConfigForm.tbServiceStatus.Text = "OVERLAPS service is running.";
                ConfigForm.btnServiceRestart.Enabled = true;
                ConfigForm.btnServiceStop.Enabled = true;
            }
            else
            {
                ConfigForm.tbServiceStatus.Text = "OVERLAPS service is NOT RUNNING.";
                ConfigForm.btnServiceStart.Enabled = true;
            }

            HidePleaseWait();

        }

        /// <summary>
        /// Start, restart and stop share one pattern: run the service call, then call Refresh to
        /// re-read the status and reset which buttons are enabled.
        /// </summary>
        private void BtnServiceStart_Click(object sender, EventArgs e)
        {
            ShowPleaseWait("Starting OVERLAPS Service...");
            ServiceUtil.StartService();
            Refresh();
            HidePleaseWait();
        }

        private void BtnServiceRestart_Click(object sender, EventArgs e)
        {
            ShowPleaseWait("Restarting OVERLAPS Service...");
            ServiceUtil.RestartService();
            Refresh();
            HidePleaseWait();
        }

        private void BtnServiceStop_Click(object sender, EventArgs e)
        {
            ShowPleaseWait("Stopping OVERLAPS Service...");
            ServiceUtil.StopService();
            Refresh();
            HidePleaseWait();
        }

        private void BtnOpenMainLog_Click(object sender, EventArgs e)
        {
            
            // Notepad is looked for in the Windows folder rather than on the search path. If it's
            // missing, a message is shown and nothing is launched.
            var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");
            if (!File.Exists(notepad))
            {
                MessageBox.Show("Could not locate notepad.exe", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The main log is expected directly inside the configuration directory. A message
            // explains when it doesn't exist yet.
            var path = Path.Combine(Common.GetConfigurationDirectory(), "overlaps.log");
            if (!File.Exists(path))
            {
                MessageBox.Show("An OVERLAPS log file has not been created yet.", "File not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The path is wrapped in quotes so a configuration path with spaces reaches notepad as
            // one argument.
            Process.Start(notepad, "\"" + path + "\"");

        }

        private void BtnOpenDBUpgradeLog_Click(object sender, EventArgs e)
        {

            var notepad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "notepad.exe");
            if (!File.Exists(notepad))
            {
                MessageBox.Show("Could not locate notepad.exe", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Same steps as the main log button, but for the database upgrade log in the same
            // directory.
            var path = Path.Combine(Common.GetConfigurationDirectory(), "dbupgrade.log");
            if (!File.Exists(path))
            {
                MessageBox.Show("A database upgrade log file has not been created yet.", "File not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Process.Start(notepad, "\"" + path + "\"");

        }

        private void BtnOpenConfigDir_Click(object sender, EventArgs e)
        {

            // Path.Combine with a single element returns that element unchanged.
            var path = Path.Combine(new string[] { Common.GetConfigurationDirectory() });
            if (!Directory.Exists(path))
            {
                MessageBox.Show("The OVERLAPS configuration folder has not been created yet.", "Path not found", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The folder path itself is handed to Process.Start, which opens it through the shell.
            Process.Start(path);

        }
    }
}
