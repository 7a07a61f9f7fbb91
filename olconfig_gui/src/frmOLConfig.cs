using olconfig_gui.Handlers;
using zentenix.lapsui.service.Utilities;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace olconfig_gui
{
    /// <summary>
    /// The configuration window, one tab per handler. Each handler is initialised and wired once
    /// when the window loads, refreshed each time its tab is shown, and told before the window
    /// closes.
    /// </summary>
    internal partial class frmOLConfig : Form
    {
        private readonly Dictionary<TabPage, BaseConfigHandler> handlers = new Dictionary<TabPage, BaseConfigHandler>();

        public frmOLConfig()
        {
            InitializeComponent();

            // The user and group grid shows a tick or nothing for the group and admin columns.
            var check = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(check))
            using (var pen = new Pen(Color.Green, 2))
            {
                g.DrawLines(pen, new[] { new Point(3, 8), new Point(7, 12), new Point(13, 3) });
            }
            ilIcons.Images.Add("check", check);
            ilIcons.Images.Add("blank", new Bitmap(16, 16));

            handlers.Add(tpActiveDirectory, new ActiveDirectory(this));
            handlers.Add(tpHost, new Host(this));
            handlers.Add(tpHTTPS, new HTTPS2(this));
            handlers.Add(tpKerberos, new Kerberos(this));
            handlers.Add(tpSAML, new SAMLTab(this));
            handlers.Add(tpSettings, new Settings(this));
            handlers.Add(tpTools, new Tools(this));
            handlers.Add(tpUsersAndGroups, new UsersAndGroups(this));

            Load += FrmOLConfig_Load;
            tcConfig.SelectedIndexChanged += TcConfig_SelectedIndexChanged;
            FormClosing += FrmOLConfig_FormClosing;
        }

        private void FrmOLConfig_Load(object sender, EventArgs e)
        {
            foreach (var handler in handlers.Values)
            {
                handler.Initialize();
                handler.RegisterEventHandlers();
            }

            handlers[tcConfig.SelectedTab].Refresh();
        }

        private void TcConfig_SelectedIndexChanged(object sender, EventArgs e)
        {
            handlers[tcConfig.SelectedTab].Refresh();
        }

        /// <summary>
        /// Handlers flag changes the running service only picks up on a restart; the restart is
        /// offered once for all of them.
        /// </summary>
        private void FrmOLConfig_FormClosing(object sender, FormClosingEventArgs e)
        {
            bool restartRequired = false;
            foreach (var handler in handlers.Values)
            {
                handler.BeforeClose();
                handler.UnRegisterEventHandlers();
                restartRequired |= handler.ServiceRestartRequired;
            }

            if (restartRequired && ServiceUtil.ServiceExistsAndIsRunning() &&
                MessageBox.Show("Some changes require the OVERLAPS service to be restarted before they take effect. Would you like to do this now?",
                                "Restart Service?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                ServiceUtil.RestartService();
            }
        }
    }
}
