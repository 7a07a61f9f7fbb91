/*
 * Binds the web host tab to the WebHost settings: the HTTP and HTTPS ports and a grid of host
 * addresses, each with an enabled flag. Refresh reloads both ports and rebuilds the grid from the
 * full address list, disabled entries included, while _refreshInProgress stops the change handlers
 * from reacting to that reload. Adding, deleting or toggling an address writes through WebHost,
 * sets ServiceRestartRequired and then calls Refresh, so after each such change the grid is
 * rebuilt from the stored list rather than left as edited.
 */
using zentenix.lapsui.configuration;
using olconfig_gui.Modals;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace olconfig_gui.Handlers
{
    internal class Host : BaseConfigHandler
    {
        bool _refreshInProgress = false;

        public Host(frmOLConfig configForm) 
            : base(configForm)
        {}

        public override void RegisterEventHandlers()
        {
            ConfigForm.numHostHTTPPort.ValueChanged += NumHostHTTPPort_ValueChanged;
            ConfigForm.numHostHTTPSPort.ValueChanged += NumHostHTTPSPort_ValueChanged;
            ConfigForm.btnHostAddAddress.Click += BtnHostAddAddress_Click;
            ConfigForm.btnHostDelete.Click += BtnHostDelete_Click;
            ConfigForm.dgvHostAddresses.CellValueChanged += DgvHostAddresses_CellValueChanged;
        }

        public override void UnRegisterEventHandlers()
        {
            ConfigForm.numHostHTTPPort.ValueChanged -= NumHostHTTPPort_ValueChanged;
            ConfigForm.numHostHTTPSPort.ValueChanged -= NumHostHTTPSPort_ValueChanged;
            ConfigForm.btnHostAddAddress.Click -= BtnHostAddAddress_Click;
            ConfigForm.btnHostDelete.Click -= BtnHostDelete_Click;
            ConfigForm.dgvHostAddresses.CellValueChanged -= DgvHostAddresses_CellValueChanged;
        }

        public override void Refresh()
        {
            _refreshInProgress = true;
            ConfigForm.numHostHTTPPort.Value = WebHost.HTTPPort;
            ConfigForm.numHostHTTPSPort.Value = WebHost.HTTPSPort;

            // The result maps each address to its enabled flag; a null result is treated as an
            // empty list and leaves the grid empty.
            var hosts = WebHost.ReadHostAddressListIncludingDisabled();

            // Rows are cleared first so a repeated Refresh does not duplicate entries.
            ConfigForm.dgvHostAddresses.Rows.Clear();

            foreach(var host in hosts ?? new Dictionary<string, bool>())
            {
                var row = ConfigForm.dgvHostAddresses.Rows.Add();
                ConfigForm.dgvHostAddresses.Rows[row].Cells["colURI"].Value = host.Key;
                ConfigForm.dgvHostAddresses.Rows[row].Cells["colEnabled"].Value = host.Value;
            }

            _refreshInProgress = false;
        }

        private void NumHostHTTPPort_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            WebHost.HTTPPort = (int)ConfigForm.numHostHTTPPort.Value;
            ServiceRestartRequired = true;
        }

        private void NumHostHTTPSPort_ValueChanged(object sender, System.EventArgs e)
        {
            if (_refreshInProgress) return;
            WebHost.HTTPSPort = (int)ConfigForm.numHostHTTPSPort.Value;
            ServiceRestartRequired = true;
        }

        private void BtnHostAddAddress_Click(object sender, System.EventArgs e)
        {
            using(var frm = new frmNewHostAddress())
            {
                if(frm.ShowDialog(ConfigForm) == DialogResult.OK)
                {
                    // The new address from the dialog is added enabled; nothing is written if the
                    // dialog is cancelled.
                    WebHost.AppendHostAddressList(frm.HostAddress, true);
                    ServiceRestartRequired = true;
                    Refresh();
                }
            }
        }

        private void BtnHostDelete_Click(object sender, System.EventArgs e)
        {
            // With no rows selected nothing is removed and the restart flag stays as it was.
            if (ConfigForm.dgvHostAddresses.SelectedRows == null || ConfigForm.dgvHostAddresses.SelectedRows.Count == 0)
                return;

            foreach (var row in ConfigForm.dgvHostAddresses.SelectedRows)
            {
                var uri = ((DataGridViewRow)row).Cells["colURI"].Value as string;

                // Rows whose address is empty or whitespace are skipped rather than passed to
                // RemoveHostAddressFromList.
                if (!string.IsNullOrWhiteSpace(uri))
                    WebHost.RemoveHostAddressFromList(uri);
            }
                
            ServiceRestartRequired = true;
            Refresh();
        }

        private void DgvHostAddresses_CellValueChanged(object sender, System.Windows.Forms.DataGridViewCellEventArgs e)
        {
            // Ignores the cell writes that Refresh itself makes while filling the grid.
            if (_refreshInProgress) return;

            var uri = ConfigForm.dgvHostAddresses.Rows[e.RowIndex].Cells["colURI"].Value as string;
            var enabled = (bool)ConfigForm.dgvHostAddresses.Rows[e.RowIndex].Cells["colEnabled"].Value;

            if (string.IsNullOrWhiteSpace(uri))
                return;

            // The row's address is written with its current enabled value, e.g. unticking
            // colEnabled passes that address with false; Refresh then rebuilds the grid from
            // inside this event.
            WebHost.AppendHostAddressList(uri, enabled);
            ServiceRestartRequired = true;
            Refresh();
        }
    }
}
