using System;
using System.Windows.Forms;

namespace olconfig_gui.Modals
{
    /// <summary>
    /// Asks for one host address for the web host's list; the Host tab stores it as enabled.
    /// </summary>
    internal partial class frmNewHostAddress : Form
    {
        public string HostAddress
        {
            get { return tbHostAddress.Text.Trim(); }
        }

        public frmNewHostAddress()
        {
            InitializeComponent();
            btnOK.Click += BtnOK_Click;
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(HostAddress))
            {
                MessageBox.Show("You must enter a host address.", "Invalid Address", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            DialogResult = DialogResult.OK;
        }
    }
}
