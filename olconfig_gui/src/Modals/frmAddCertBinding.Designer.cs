namespace olconfig_gui.Modals
{
    partial class frmAddCertBinding
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.tbHTTPSCertFile = new System.Windows.Forms.TextBox();
            this.btnHTTPSBrowse = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.tbHTTPSCertPassword = new System.Windows.Forms.TextBox();
            this.label3 = new System.Windows.Forms.Label();
            this.cbHTTPSCertType = new System.Windows.Forms.ComboBox();
            this.btnHTTPSCertLoad = new System.Windows.Forms.Button();
            this.lbHTTPSCertInfo = new System.Windows.Forms.ListBox();
            this.label4 = new System.Windows.Forms.Label();
            this.tbBindHostname = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.cbBindIPAddr = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.tbBindToPort = new System.Windows.Forms.TextBox();
            this.btnBindCert = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.TabIndex = 0;
            this.label1.Text = "Certificate File:";
            // 
            // tbHTTPSCertFile
            // 
            this.tbHTTPSCertFile.Location = new System.Drawing.Point(130, 12);
            this.tbHTTPSCertFile.Name = "tbHTTPSCertFile";
            this.tbHTTPSCertFile.Size = new System.Drawing.Size(320, 20);
            this.tbHTTPSCertFile.TabIndex = 1;
            // 
            // btnHTTPSBrowse
            // 
            this.btnHTTPSBrowse.Location = new System.Drawing.Point(458, 10);
            this.btnHTTPSBrowse.Name = "btnHTTPSBrowse";
            this.btnHTTPSBrowse.Size = new System.Drawing.Size(90, 24);
            this.btnHTTPSBrowse.TabIndex = 2;
            this.btnHTTPSBrowse.Text = "Browse...";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 43);
            this.label2.Name = "label2";
            this.label2.TabIndex = 3;
            this.label2.Text = "Password:";
            // 
            // tbHTTPSCertPassword
            // 
            this.tbHTTPSCertPassword.Location = new System.Drawing.Point(130, 40);
            this.tbHTTPSCertPassword.Name = "tbHTTPSCertPassword";
            this.tbHTTPSCertPassword.Size = new System.Drawing.Size(200, 20);
            this.tbHTTPSCertPassword.TabIndex = 4;
            this.tbHTTPSCertPassword.UseSystemPasswordChar = true;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(12, 71);
            this.label3.Name = "label3";
            this.label3.TabIndex = 5;
            this.label3.Text = "Certificate Store:";
            // 
            // cbHTTPSCertType
            // 
            this.cbHTTPSCertType.Location = new System.Drawing.Point(130, 68);
            this.cbHTTPSCertType.Name = "cbHTTPSCertType";
            this.cbHTTPSCertType.Size = new System.Drawing.Size(200, 21);
            this.cbHTTPSCertType.TabIndex = 6;
            this.cbHTTPSCertType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbHTTPSCertType.Items.AddRange(new object[] {
            "Personal (My)",
            "Trusted Root Certification Authorities"});
            // 
            // btnHTTPSCertLoad
            // 
            this.btnHTTPSCertLoad.Location = new System.Drawing.Point(458, 66);
            this.btnHTTPSCertLoad.Name = "btnHTTPSCertLoad";
            this.btnHTTPSCertLoad.Size = new System.Drawing.Size(90, 24);
            this.btnHTTPSCertLoad.TabIndex = 7;
            this.btnHTTPSCertLoad.Text = "Load";
            // 
            // lbHTTPSCertInfo
            // 
            this.lbHTTPSCertInfo.Location = new System.Drawing.Point(15, 100);
            this.lbHTTPSCertInfo.Name = "lbHTTPSCertInfo";
            this.lbHTTPSCertInfo.Size = new System.Drawing.Size(533, 160);
            this.lbHTTPSCertInfo.TabIndex = 8;
            this.lbHTTPSCertInfo.HorizontalScrollbar = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(12, 275);
            this.label4.Name = "label4";
            this.label4.TabIndex = 9;
            this.label4.Text = "Hostname(s):";
            // 
            // tbBindHostname
            // 
            this.tbBindHostname.Location = new System.Drawing.Point(130, 272);
            this.tbBindHostname.Name = "tbBindHostname";
            this.tbBindHostname.Size = new System.Drawing.Size(418, 20);
            this.tbBindHostname.TabIndex = 10;
            this.tbBindHostname.Enabled = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(12, 303);
            this.label5.Name = "label5";
            this.label5.TabIndex = 11;
            this.label5.Text = "IP Address:";
            // 
            // cbBindIPAddr
            // 
            this.cbBindIPAddr.Location = new System.Drawing.Point(130, 300);
            this.cbBindIPAddr.Name = "cbBindIPAddr";
            this.cbBindIPAddr.Size = new System.Drawing.Size(200, 21);
            this.cbBindIPAddr.TabIndex = 12;
            this.cbBindIPAddr.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbBindIPAddr.Enabled = false;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 331);
            this.label6.Name = "label6";
            this.label6.TabIndex = 13;
            this.label6.Text = "Port:";
            // 
            // tbBindToPort
            // 
            this.tbBindToPort.Location = new System.Drawing.Point(130, 328);
            this.tbBindToPort.Name = "tbBindToPort";
            this.tbBindToPort.Size = new System.Drawing.Size(80, 20);
            this.tbBindToPort.TabIndex = 14;
            this.tbBindToPort.Enabled = false;
            // 
            // btnBindCert
            // 
            this.btnBindCert.Location = new System.Drawing.Point(130, 365);
            this.btnBindCert.Name = "btnBindCert";
            this.btnBindCert.Size = new System.Drawing.Size(150, 28);
            this.btnBindCert.TabIndex = 15;
            this.btnBindCert.Text = "Bind Certificate";
            this.btnBindCert.Enabled = false;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(468, 412);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(80, 26);
            this.btnCancel.TabIndex = 16;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            // 
            // frmAddCertBinding
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(560, 450);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnBindCert);
            this.Controls.Add(this.tbBindToPort);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.cbBindIPAddr);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.tbBindHostname);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.lbHTTPSCertInfo);
            this.Controls.Add(this.btnHTTPSCertLoad);
            this.Controls.Add(this.cbHTTPSCertType);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.tbHTTPSCertPassword);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.btnHTTPSBrowse);
            this.Controls.Add(this.tbHTTPSCertFile);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Name = "frmAddCertBinding";
            this.Text = "New Certificate Binding";
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.TextBox tbHTTPSCertFile;
        internal System.Windows.Forms.Button btnHTTPSBrowse;
        private System.Windows.Forms.Label label2;
        internal System.Windows.Forms.TextBox tbHTTPSCertPassword;
        private System.Windows.Forms.Label label3;
        internal System.Windows.Forms.ComboBox cbHTTPSCertType;
        internal System.Windows.Forms.Button btnHTTPSCertLoad;
        internal System.Windows.Forms.ListBox lbHTTPSCertInfo;
        private System.Windows.Forms.Label label4;
        internal System.Windows.Forms.TextBox tbBindHostname;
        private System.Windows.Forms.Label label5;
        internal System.Windows.Forms.ComboBox cbBindIPAddr;
        private System.Windows.Forms.Label label6;
        internal System.Windows.Forms.TextBox tbBindToPort;
        internal System.Windows.Forms.Button btnBindCert;
        internal System.Windows.Forms.Button btnCancel;
    }
}
