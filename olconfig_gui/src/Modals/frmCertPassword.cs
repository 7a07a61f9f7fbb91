using System;
using System.Windows.Forms;

namespace olconfig_gui.Modals
{
    /// <summary>
    /// Asks for the password of a protected certificate file.
    /// </summary>
    internal partial class frmCertPassword : Form
    {
        public string Password
        {
            get { return tbPassword.Text; }
        }

        public frmCertPassword()
        {
            InitializeComponent();
            btnOK.DialogResult = DialogResult.OK;
        }
    }
}
