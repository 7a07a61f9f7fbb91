namespace olconfig_gui
{
    partial class frmOLConfig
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
            this.components = new System.ComponentModel.Container();
            this.ilIcons = new System.Windows.Forms.ImageList(this.components);
            this.tcConfig = new System.Windows.Forms.TabControl();
            this.lblPleaseWait = new System.Windows.Forms.Label();
            this.tpActiveDirectory = new System.Windows.Forms.TabPage();
            this.label1 = new System.Windows.Forms.Label();
            this.numPortLDAP = new System.Windows.Forms.NumericUpDown();
            this.label2 = new System.Windows.Forms.Label();
            this.numPortGC = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.numPortLDAPSSL = new System.Windows.Forms.NumericUpDown();
            this.label4 = new System.Windows.Forms.Label();
            this.numPortGCSSL = new System.Windows.Forms.NumericUpDown();
            this.cbEnableLDAPSSL = new System.Windows.Forms.CheckBox();
            this.btnADClearCredentials = new System.Windows.Forms.Button();
            this.tpHost = new System.Windows.Forms.TabPage();
            this.label5 = new System.Windows.Forms.Label();
            this.numHostHTTPPort = new System.Windows.Forms.NumericUpDown();
            this.label6 = new System.Windows.Forms.Label();
            this.numHostHTTPSPort = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.dgvHostAddresses = new System.Windows.Forms.DataGridView();
            this.colURI = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colEnabled = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.btnHostAddAddress = new System.Windows.Forms.Button();
            this.btnHostDelete = new System.Windows.Forms.Button();
            this.tpHTTPS = new System.Windows.Forms.TabPage();
            this.dgvHTTPBindings = new System.Windows.Forms.DataGridView();
            this.colHostname = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colPort = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colType = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colCertHash = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colLegacy = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btnHTTPSNewBinding = new System.Windows.Forms.Button();
            this.btnHTTPSDeleteBinding = new System.Windows.Forms.Button();
            this.btnHTTPSToggleStatus = new System.Windows.Forms.Button();
            this.cbHTTPSIncludeLegacy = new System.Windows.Forms.CheckBox();
            this.lblHTTPSLegacyExplain = new System.Windows.Forms.Label();
            this.tpKerberos = new System.Windows.Forms.TabPage();
            this.label8 = new System.Windows.Forms.Label();
            this.tbKerberosHostname = new System.Windows.Forms.TextBox();
            this.label9 = new System.Windows.Forms.Label();
            this.tbKerberosAccount = new System.Windows.Forms.TextBox();
            this.btnKerberosRefresh = new System.Windows.Forms.Button();
            this.label10 = new System.Windows.Forms.Label();
            this.tbKerberosStatusHTTP = new System.Windows.Forms.TextBox();
            this.btnEnableKerberosHTTP = new System.Windows.Forms.Button();
            this.btnDisableKerberosHTTP = new System.Windows.Forms.Button();
            this.gbKerberosHTTPS = new System.Windows.Forms.GroupBox();
            this.tbKerberosStatusHTTPS = new System.Windows.Forms.TextBox();
            this.btnEnableKerberosHTTPS = new System.Windows.Forms.Button();
            this.btnDisableKerberosHTTPS = new System.Windows.Forms.Button();
            this.tpSAML = new System.Windows.Forms.TabPage();
            this.rbSAMLDisabled = new System.Windows.Forms.RadioButton();
            this.rbSAMLEnabled = new System.Windows.Forms.RadioButton();
            this.label11 = new System.Windows.Forms.Label();
            this.cbSAMLSelectCert = new System.Windows.Forms.ComboBox();
            this.btnSAMLCertFromFile = new System.Windows.Forms.Button();
            this.btnSAMLCertPaste = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this.btnSAMLLoadIdpMetadata = new System.Windows.Forms.Button();
            this.btnSAMLIdPViewEdit = new System.Windows.Forms.Button();
            this.lnkSAMLDocs = new System.Windows.Forms.LinkLabel();
            this.tpSettings = new System.Windows.Forms.TabPage();
            this.label13 = new System.Windows.Forms.Label();
            this.tbFilter = new System.Windows.Forms.TextBox();
            this.dgvSettings = new System.Windows.Forms.DataGridView();
            this.colCategory = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colKey = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colValue = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colDefault = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tpTools = new System.Windows.Forms.TabPage();
            this.label14 = new System.Windows.Forms.Label();
            this.tbServiceStatus = new System.Windows.Forms.TextBox();
            this.btnServiceStart = new System.Windows.Forms.Button();
            this.btnServiceStop = new System.Windows.Forms.Button();
            this.btnServiceRestart = new System.Windows.Forms.Button();
            this.btnOpenMainLog = new System.Windows.Forms.Button();
            this.btnOpenDBUpgradeLog = new System.Windows.Forms.Button();
            this.btnOpenConfigDir = new System.Windows.Forms.Button();
            this.tpUsersAndGroups = new System.Windows.Forms.TabPage();
            this.dgvUsersAndGroups = new System.Windows.Forms.DataGridView();
            this.colName = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.colGroup = new System.Windows.Forms.DataGridViewImageColumn();
            this.colAdmin = new System.Windows.Forms.DataGridViewImageColumn();
            this.btnAddUser = new System.Windows.Forms.Button();
            this.btnRemoveUser = new System.Windows.Forms.Button();
            this.gbUserInfo = new System.Windows.Forms.GroupBox();
            this.label15 = new System.Windows.Forms.Label();
            this.tbUserDomain = new System.Windows.Forms.TextBox();
            this.label16 = new System.Windows.Forms.Label();
            this.tbUsername = new System.Windows.Forms.TextBox();
            this.cbAdmin = new System.Windows.Forms.CheckBox();
            this.cbTFA = new System.Windows.Forms.CheckBox();
            this.btnDisableTFA = new System.Windows.Forms.Button();
            this.btnUserSave = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numPortLDAP)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortGC)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortLDAPSSL)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortGCSSL)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numHostHTTPPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numHostHTTPSPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvHostAddresses)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvHTTPBindings)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvSettings)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvUsersAndGroups)).BeginInit();
            this.tcConfig.SuspendLayout();
            this.tpActiveDirectory.SuspendLayout();
            this.tpHost.SuspendLayout();
            this.tpHTTPS.SuspendLayout();
            this.tpKerberos.SuspendLayout();
            this.gbKerberosHTTPS.SuspendLayout();
            this.tpSAML.SuspendLayout();
            this.tpSettings.SuspendLayout();
            this.tpTools.SuspendLayout();
            this.tpUsersAndGroups.SuspendLayout();
            this.gbUserInfo.SuspendLayout();
            this.SuspendLayout();
            // 
            // ilIcons
            // 
            this.ilIcons.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.ilIcons.ImageSize = new System.Drawing.Size(16, 16);
            // 
            // tcConfig
            // 
            this.tcConfig.Controls.Add(this.tpActiveDirectory);
            this.tcConfig.Controls.Add(this.tpHost);
            this.tcConfig.Controls.Add(this.tpHTTPS);
            this.tcConfig.Controls.Add(this.tpKerberos);
            this.tcConfig.Controls.Add(this.tpSAML);
            this.tcConfig.Controls.Add(this.tpSettings);
            this.tcConfig.Controls.Add(this.tpTools);
            this.tcConfig.Controls.Add(this.tpUsersAndGroups);
            this.tcConfig.Location = new System.Drawing.Point(12, 12);
            this.tcConfig.Name = "tcConfig";
            this.tcConfig.Size = new System.Drawing.Size(776, 516);
            this.tcConfig.TabIndex = 0;
            this.tcConfig.SelectedIndex = 0;
            // 
            // lblPleaseWait
            // 
            this.lblPleaseWait.Location = new System.Drawing.Point(12, 12);
            this.lblPleaseWait.Name = "lblPleaseWait";
            this.lblPleaseWait.Size = new System.Drawing.Size(776, 516);
            this.lblPleaseWait.TabIndex = 1;
            this.lblPleaseWait.Text = "Please wait...";
            this.lblPleaseWait.BackColor = System.Drawing.SystemColors.Control;
            this.lblPleaseWait.Font = new System.Drawing.Font("Microsoft Sans Serif", 14F);
            this.lblPleaseWait.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblPleaseWait.Visible = false;
            // 
            // tpActiveDirectory
            // 
            this.tpActiveDirectory.Controls.Add(this.label1);
            this.tpActiveDirectory.Controls.Add(this.numPortLDAP);
            this.tpActiveDirectory.Controls.Add(this.label2);
            this.tpActiveDirectory.Controls.Add(this.numPortGC);
            this.tpActiveDirectory.Controls.Add(this.label3);
            this.tpActiveDirectory.Controls.Add(this.numPortLDAPSSL);
            this.tpActiveDirectory.Controls.Add(this.label4);
            this.tpActiveDirectory.Controls.Add(this.numPortGCSSL);
            this.tpActiveDirectory.Controls.Add(this.cbEnableLDAPSSL);
            this.tpActiveDirectory.Controls.Add(this.btnADClearCredentials);
            this.tpActiveDirectory.Location = new System.Drawing.Point(4, 22);
            this.tpActiveDirectory.Name = "tpActiveDirectory";
            this.tpActiveDirectory.Size = new System.Drawing.Size(768, 490);
            this.tpActiveDirectory.TabIndex = 2;
            this.tpActiveDirectory.Text = "Active Directory";
            this.tpActiveDirectory.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(20, 22);
            this.label1.Name = "label1";
            this.label1.TabIndex = 3;
            this.label1.Text = "LDAP Port:";
            // 
            // numPortLDAP
            // 
            this.numPortLDAP.Location = new System.Drawing.Point(200, 20);
            this.numPortLDAP.Name = "numPortLDAP";
            this.numPortLDAP.Size = new System.Drawing.Size(100, 20);
            this.numPortLDAP.TabIndex = 4;
            this.numPortLDAP.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(20, 52);
            this.label2.Name = "label2";
            this.label2.TabIndex = 5;
            this.label2.Text = "Global Catalog Port:";
            // 
            // numPortGC
            // 
            this.numPortGC.Location = new System.Drawing.Point(200, 50);
            this.numPortGC.Name = "numPortGC";
            this.numPortGC.Size = new System.Drawing.Size(100, 20);
            this.numPortGC.TabIndex = 6;
            this.numPortGC.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(20, 82);
            this.label3.Name = "label3";
            this.label3.TabIndex = 7;
            this.label3.Text = "LDAP SSL Port:";
            // 
            // numPortLDAPSSL
            // 
            this.numPortLDAPSSL.Location = new System.Drawing.Point(200, 80);
            this.numPortLDAPSSL.Name = "numPortLDAPSSL";
            this.numPortLDAPSSL.Size = new System.Drawing.Size(100, 20);
            this.numPortLDAPSSL.TabIndex = 8;
            this.numPortLDAPSSL.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(20, 112);
            this.label4.Name = "label4";
            this.label4.TabIndex = 9;
            this.label4.Text = "Global Catalog SSL Port:";
            // 
            // numPortGCSSL
            // 
            this.numPortGCSSL.Location = new System.Drawing.Point(200, 110);
            this.numPortGCSSL.Name = "numPortGCSSL";
            this.numPortGCSSL.Size = new System.Drawing.Size(100, 20);
            this.numPortGCSSL.TabIndex = 10;
            this.numPortGCSSL.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // cbEnableLDAPSSL
            // 
            this.cbEnableLDAPSSL.AutoSize = true;
            this.cbEnableLDAPSSL.Location = new System.Drawing.Point(23, 142);
            this.cbEnableLDAPSSL.Name = "cbEnableLDAPSSL";
            this.cbEnableLDAPSSL.TabIndex = 11;
            this.cbEnableLDAPSSL.Text = "Enable LDAP over SSL";
            // 
            // btnADClearCredentials
            // 
            this.btnADClearCredentials.Location = new System.Drawing.Point(20, 175);
            this.btnADClearCredentials.Name = "btnADClearCredentials";
            this.btnADClearCredentials.Size = new System.Drawing.Size(200, 28);
            this.btnADClearCredentials.TabIndex = 12;
            this.btnADClearCredentials.Text = "Clear Stored Credentials";
            // 
            // tpHost
            // 
            this.tpHost.Controls.Add(this.label5);
            this.tpHost.Controls.Add(this.numHostHTTPPort);
            this.tpHost.Controls.Add(this.label6);
            this.tpHost.Controls.Add(this.numHostHTTPSPort);
            this.tpHost.Controls.Add(this.label7);
            this.tpHost.Controls.Add(this.dgvHostAddresses);
            this.tpHost.Controls.Add(this.btnHostAddAddress);
            this.tpHost.Controls.Add(this.btnHostDelete);
            this.tpHost.Location = new System.Drawing.Point(4, 22);
            this.tpHost.Name = "tpHost";
            this.tpHost.Size = new System.Drawing.Size(768, 490);
            this.tpHost.TabIndex = 13;
            this.tpHost.Text = "Host";
            this.tpHost.UseVisualStyleBackColor = true;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(20, 22);
            this.label5.Name = "label5";
            this.label5.TabIndex = 14;
            this.label5.Text = "HTTP Port:";
            // 
            // numHostHTTPPort
            // 
            this.numHostHTTPPort.Location = new System.Drawing.Point(200, 20);
            this.numHostHTTPPort.Name = "numHostHTTPPort";
            this.numHostHTTPPort.Size = new System.Drawing.Size(100, 20);
            this.numHostHTTPPort.TabIndex = 15;
            this.numHostHTTPPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(20, 52);
            this.label6.Name = "label6";
            this.label6.TabIndex = 16;
            this.label6.Text = "HTTPS Port:";
            // 
            // numHostHTTPSPort
            // 
            this.numHostHTTPSPort.Location = new System.Drawing.Point(200, 50);
            this.numHostHTTPSPort.Name = "numHostHTTPSPort";
            this.numHostHTTPSPort.Size = new System.Drawing.Size(100, 20);
            this.numHostHTTPSPort.TabIndex = 17;
            this.numHostHTTPSPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(20, 85);
            this.label7.Name = "label7";
            this.label7.TabIndex = 18;
            this.label7.Text = "Host Addresses:";
            // 
            // dgvHostAddresses
            // 
            this.dgvHostAddresses.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colURI,
            this.colEnabled});
            this.dgvHostAddresses.Location = new System.Drawing.Point(20, 105);
            this.dgvHostAddresses.Name = "dgvHostAddresses";
            this.dgvHostAddresses.Size = new System.Drawing.Size(600, 300);
            this.dgvHostAddresses.TabIndex = 19;
            this.dgvHostAddresses.AllowUserToAddRows = false;
            this.dgvHostAddresses.AllowUserToDeleteRows = false;
            this.dgvHostAddresses.RowHeadersVisible = false;
            this.dgvHostAddresses.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            // 
            // colURI
            // 
            this.colURI.HeaderText = "Address";
            this.colURI.Name = "colURI";
            this.colURI.ReadOnly = true;
            this.colURI.Width = 480;
            // 
            // colEnabled
            // 
            this.colEnabled.HeaderText = "Enabled";
            this.colEnabled.Name = "colEnabled";
            this.colEnabled.Width = 100;
            // 
            // btnHostAddAddress
            // 
            this.btnHostAddAddress.Location = new System.Drawing.Point(630, 105);
            this.btnHostAddAddress.Name = "btnHostAddAddress";
            this.btnHostAddAddress.Size = new System.Drawing.Size(120, 28);
            this.btnHostAddAddress.TabIndex = 20;
            this.btnHostAddAddress.Text = "Add Address...";
            // 
            // btnHostDelete
            // 
            this.btnHostDelete.Location = new System.Drawing.Point(630, 140);
            this.btnHostDelete.Name = "btnHostDelete";
            this.btnHostDelete.Size = new System.Drawing.Size(120, 28);
            this.btnHostDelete.TabIndex = 21;
            this.btnHostDelete.Text = "Delete";
            // 
            // tpHTTPS
            // 
            this.tpHTTPS.Controls.Add(this.dgvHTTPBindings);
            this.tpHTTPS.Controls.Add(this.btnHTTPSNewBinding);
            this.tpHTTPS.Controls.Add(this.btnHTTPSDeleteBinding);
            this.tpHTTPS.Controls.Add(this.btnHTTPSToggleStatus);
            this.tpHTTPS.Controls.Add(this.cbHTTPSIncludeLegacy);
            this.tpHTTPS.Controls.Add(this.lblHTTPSLegacyExplain);
            this.tpHTTPS.Location = new System.Drawing.Point(4, 22);
            this.tpHTTPS.Name = "tpHTTPS";
            this.tpHTTPS.Size = new System.Drawing.Size(768, 490);
            this.tpHTTPS.TabIndex = 22;
            this.tpHTTPS.Text = "HTTPS";
            this.tpHTTPS.UseVisualStyleBackColor = true;
            // 
            // dgvHTTPBindings
            // 
            this.dgvHTTPBindings.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colHostname,
            this.colPort,
            this.colType,
            this.colCertHash,
            this.colLegacy});
            this.dgvHTTPBindings.Location = new System.Drawing.Point(20, 20);
            this.dgvHTTPBindings.Name = "dgvHTTPBindings";
            this.dgvHTTPBindings.Size = new System.Drawing.Size(728, 320);
            this.dgvHTTPBindings.TabIndex = 23;
            this.dgvHTTPBindings.AllowUserToAddRows = false;
            this.dgvHTTPBindings.AllowUserToDeleteRows = false;
            this.dgvHTTPBindings.ReadOnly = true;
            this.dgvHTTPBindings.RowHeadersVisible = false;
            this.dgvHTTPBindings.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            // 
            // colHostname
            // 
            this.colHostname.HeaderText = "Hostname / IP Address";
            this.colHostname.Name = "colHostname";
            this.colHostname.ReadOnly = true;
            this.colHostname.Width = 220;
            // 
            // colPort
            // 
            this.colPort.HeaderText = "Port";
            this.colPort.Name = "colPort";
            this.colPort.ReadOnly = true;
            this.colPort.Width = 60;
            // 
            // colType
            // 
            this.colType.HeaderText = "Type";
            this.colType.Name = "colType";
            this.colType.ReadOnly = true;
            this.colType.Width = 60;
            // 
            // colCertHash
            // 
            this.colCertHash.HeaderText = "Certificate Thumbprint";
            this.colCertHash.Name = "colCertHash";
            this.colCertHash.ReadOnly = true;
            this.colCertHash.Width = 300;
            // 
            // colLegacy
            // 
            this.colLegacy.HeaderText = "Legacy";
            this.colLegacy.Name = "colLegacy";
            this.colLegacy.ReadOnly = true;
            this.colLegacy.Width = 60;
            // 
            // btnHTTPSNewBinding
            // 
            this.btnHTTPSNewBinding.Location = new System.Drawing.Point(20, 350);
            this.btnHTTPSNewBinding.Name = "btnHTTPSNewBinding";
            this.btnHTTPSNewBinding.Size = new System.Drawing.Size(140, 28);
            this.btnHTTPSNewBinding.TabIndex = 24;
            this.btnHTTPSNewBinding.Text = "New Binding...";
            // 
            // btnHTTPSDeleteBinding
            // 
            this.btnHTTPSDeleteBinding.Location = new System.Drawing.Point(170, 350);
            this.btnHTTPSDeleteBinding.Name = "btnHTTPSDeleteBinding";
            this.btnHTTPSDeleteBinding.Size = new System.Drawing.Size(140, 28);
            this.btnHTTPSDeleteBinding.TabIndex = 25;
            this.btnHTTPSDeleteBinding.Text = "Delete Binding";
            // 
            // btnHTTPSToggleStatus
            // 
            this.btnHTTPSToggleStatus.Location = new System.Drawing.Point(320, 350);
            this.btnHTTPSToggleStatus.Name = "btnHTTPSToggleStatus";
            this.btnHTTPSToggleStatus.Size = new System.Drawing.Size(180, 28);
            this.btnHTTPSToggleStatus.TabIndex = 26;
            this.btnHTTPSToggleStatus.Text = "Enable OVERLAPS HTTPS";
            // 
            // cbHTTPSIncludeLegacy
            // 
            this.cbHTTPSIncludeLegacy.AutoSize = true;
            this.cbHTTPSIncludeLegacy.Location = new System.Drawing.Point(23, 392);
            this.cbHTTPSIncludeLegacy.Name = "cbHTTPSIncludeLegacy";
            this.cbHTTPSIncludeLegacy.TabIndex = 27;
            this.cbHTTPSIncludeLegacy.Text = "Include legacy bindings";
            // 
            // lblHTTPSLegacyExplain
            // 
            this.lblHTTPSLegacyExplain.AutoSize = true;
            this.lblHTTPSLegacyExplain.Location = new System.Drawing.Point(200, 393);
            this.lblHTTPSLegacyExplain.Name = "lblHTTPSLegacyExplain";
            this.lblHTTPSLegacyExplain.TabIndex = 28;
            this.lblHTTPSLegacyExplain.Text = "What is this?";
            this.lblHTTPSLegacyExplain.Cursor = System.Windows.Forms.Cursors.Hand;
            this.lblHTTPSLegacyExplain.ForeColor = System.Drawing.Color.Blue;
            this.lblHTTPSLegacyExplain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline);
            // 
            // tpKerberos
            // 
            this.tpKerberos.Controls.Add(this.label8);
            this.tpKerberos.Controls.Add(this.tbKerberosHostname);
            this.tpKerberos.Controls.Add(this.label9);
            this.tpKerberos.Controls.Add(this.tbKerberosAccount);
            this.tpKerberos.Controls.Add(this.btnKerberosRefresh);
            this.tpKerberos.Controls.Add(this.label10);
            this.tpKerberos.Controls.Add(this.tbKerberosStatusHTTP);
            this.tpKerberos.Controls.Add(this.btnEnableKerberosHTTP);
            this.tpKerberos.Controls.Add(this.btnDisableKerberosHTTP);
            this.tpKerberos.Controls.Add(this.gbKerberosHTTPS);
            this.tpKerberos.Location = new System.Drawing.Point(4, 22);
            this.tpKerberos.Name = "tpKerberos";
            this.tpKerberos.Size = new System.Drawing.Size(768, 490);
            this.tpKerberos.TabIndex = 29;
            this.tpKerberos.Text = "Kerberos";
            this.tpKerberos.UseVisualStyleBackColor = true;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(20, 23);
            this.label8.Name = "label8";
            this.label8.TabIndex = 30;
            this.label8.Text = "Hostname:";
            // 
            // tbKerberosHostname
            // 
            this.tbKerberosHostname.Location = new System.Drawing.Point(140, 20);
            this.tbKerberosHostname.Name = "tbKerberosHostname";
            this.tbKerberosHostname.Size = new System.Drawing.Size(250, 20);
            this.tbKerberosHostname.TabIndex = 31;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(20, 53);
            this.label9.Name = "label9";
            this.label9.TabIndex = 32;
            this.label9.Text = "Service Account:";
            // 
            // tbKerberosAccount
            // 
            this.tbKerberosAccount.Location = new System.Drawing.Point(140, 50);
            this.tbKerberosAccount.Name = "tbKerberosAccount";
            this.tbKerberosAccount.Size = new System.Drawing.Size(250, 20);
            this.tbKerberosAccount.TabIndex = 33;
            // 
            // btnKerberosRefresh
            // 
            this.btnKerberosRefresh.Location = new System.Drawing.Point(400, 47);
            this.btnKerberosRefresh.Name = "btnKerberosRefresh";
            this.btnKerberosRefresh.Size = new System.Drawing.Size(100, 26);
            this.btnKerberosRefresh.TabIndex = 34;
            this.btnKerberosRefresh.Text = "Refresh";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(20, 93);
            this.label10.Name = "label10";
            this.label10.TabIndex = 35;
            this.label10.Text = "HTTP:";
            // 
            // tbKerberosStatusHTTP
            // 
            this.tbKerberosStatusHTTP.Location = new System.Drawing.Point(140, 90);
            this.tbKerberosStatusHTTP.Name = "tbKerberosStatusHTTP";
            this.tbKerberosStatusHTTP.Size = new System.Drawing.Size(250, 20);
            this.tbKerberosStatusHTTP.TabIndex = 36;
            this.tbKerberosStatusHTTP.ReadOnly = true;
            // 
            // btnEnableKerberosHTTP
            // 
            this.btnEnableKerberosHTTP.Location = new System.Drawing.Point(140, 118);
            this.btnEnableKerberosHTTP.Name = "btnEnableKerberosHTTP";
            this.btnEnableKerberosHTTP.Size = new System.Drawing.Size(120, 26);
            this.btnEnableKerberosHTTP.TabIndex = 37;
            this.btnEnableKerberosHTTP.Text = "Enable";
            // 
            // btnDisableKerberosHTTP
            // 
            this.btnDisableKerberosHTTP.Location = new System.Drawing.Point(270, 118);
            this.btnDisableKerberosHTTP.Name = "btnDisableKerberosHTTP";
            this.btnDisableKerberosHTTP.Size = new System.Drawing.Size(120, 26);
            this.btnDisableKerberosHTTP.TabIndex = 38;
            this.btnDisableKerberosHTTP.Text = "Disable";
            // 
            // gbKerberosHTTPS
            // 
            this.gbKerberosHTTPS.Controls.Add(this.tbKerberosStatusHTTPS);
            this.gbKerberosHTTPS.Controls.Add(this.btnEnableKerberosHTTPS);
            this.gbKerberosHTTPS.Controls.Add(this.btnDisableKerberosHTTPS);
            this.gbKerberosHTTPS.Location = new System.Drawing.Point(20, 160);
            this.gbKerberosHTTPS.Name = "gbKerberosHTTPS";
            this.gbKerberosHTTPS.Size = new System.Drawing.Size(480, 90);
            this.gbKerberosHTTPS.TabIndex = 39;
            this.gbKerberosHTTPS.Text = "HTTPS";
            // 
            // tbKerberosStatusHTTPS
            // 
            this.tbKerberosStatusHTTPS.Location = new System.Drawing.Point(120, 22);
            this.tbKerberosStatusHTTPS.Name = "tbKerberosStatusHTTPS";
            this.tbKerberosStatusHTTPS.Size = new System.Drawing.Size(250, 20);
            this.tbKerberosStatusHTTPS.TabIndex = 40;
            this.tbKerberosStatusHTTPS.ReadOnly = true;
            // 
            // btnEnableKerberosHTTPS
            // 
            this.btnEnableKerberosHTTPS.Location = new System.Drawing.Point(120, 50);
            this.btnEnableKerberosHTTPS.Name = "btnEnableKerberosHTTPS";
            this.btnEnableKerberosHTTPS.Size = new System.Drawing.Size(120, 26);
            this.btnEnableKerberosHTTPS.TabIndex = 41;
            this.btnEnableKerberosHTTPS.Text = "Enable";
            // 
            // btnDisableKerberosHTTPS
            // 
            this.btnDisableKerberosHTTPS.Location = new System.Drawing.Point(250, 50);
            this.btnDisableKerberosHTTPS.Name = "btnDisableKerberosHTTPS";
            this.btnDisableKerberosHTTPS.Size = new System.Drawing.Size(120, 26);
            this.btnDisableKerberosHTTPS.TabIndex = 42;
            this.btnDisableKerberosHTTPS.Text = "Disable";
            // 
            // tpSAML
            // 
            this.tpSAML.Controls.Add(this.rbSAMLDisabled);
            this.tpSAML.Controls.Add(this.rbSAMLEnabled);
            this.tpSAML.Controls.Add(this.label11);
            this.tpSAML.Controls.Add(this.cbSAMLSelectCert);
            this.tpSAML.Controls.Add(this.btnSAMLCertFromFile);
            this.tpSAML.Controls.Add(this.btnSAMLCertPaste);
            this.tpSAML.Controls.Add(this.label12);
            this.tpSAML.Controls.Add(this.btnSAMLLoadIdpMetadata);
            this.tpSAML.Controls.Add(this.btnSAMLIdPViewEdit);
            this.tpSAML.Controls.Add(this.lnkSAMLDocs);
            this.tpSAML.Location = new System.Drawing.Point(4, 22);
            this.tpSAML.Name = "tpSAML";
            this.tpSAML.Size = new System.Drawing.Size(768, 490);
            this.tpSAML.TabIndex = 43;
            this.tpSAML.Text = "SAML";
            this.tpSAML.UseVisualStyleBackColor = true;
            // 
            // rbSAMLDisabled
            // 
            this.rbSAMLDisabled.AutoSize = true;
            this.rbSAMLDisabled.Location = new System.Drawing.Point(23, 20);
            this.rbSAMLDisabled.Name = "rbSAMLDisabled";
            this.rbSAMLDisabled.TabIndex = 44;
            this.rbSAMLDisabled.Text = "SAML Disabled";
            this.rbSAMLDisabled.Checked = true;
            // 
            // rbSAMLEnabled
            // 
            this.rbSAMLEnabled.AutoSize = true;
            this.rbSAMLEnabled.Location = new System.Drawing.Point(160, 20);
            this.rbSAMLEnabled.Name = "rbSAMLEnabled";
            this.rbSAMLEnabled.TabIndex = 45;
            this.rbSAMLEnabled.Text = "SAML Enabled";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(20, 63);
            this.label11.Name = "label11";
            this.label11.TabIndex = 46;
            this.label11.Text = "Signing Certificate:";
            // 
            // cbSAMLSelectCert
            // 
            this.cbSAMLSelectCert.Location = new System.Drawing.Point(140, 60);
            this.cbSAMLSelectCert.Name = "cbSAMLSelectCert";
            this.cbSAMLSelectCert.Size = new System.Drawing.Size(360, 21);
            this.cbSAMLSelectCert.TabIndex = 47;
            this.cbSAMLSelectCert.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            // 
            // btnSAMLCertFromFile
            // 
            this.btnSAMLCertFromFile.Location = new System.Drawing.Point(140, 88);
            this.btnSAMLCertFromFile.Name = "btnSAMLCertFromFile";
            this.btnSAMLCertFromFile.Size = new System.Drawing.Size(120, 26);
            this.btnSAMLCertFromFile.TabIndex = 48;
            this.btnSAMLCertFromFile.Text = "From File...";
            // 
            // btnSAMLCertPaste
            // 
            this.btnSAMLCertPaste.Location = new System.Drawing.Point(270, 88);
            this.btnSAMLCertPaste.Name = "btnSAMLCertPaste";
            this.btnSAMLCertPaste.Size = new System.Drawing.Size(120, 26);
            this.btnSAMLCertPaste.TabIndex = 49;
            this.btnSAMLCertPaste.Text = "Paste...";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(20, 133);
            this.label12.Name = "label12";
            this.label12.TabIndex = 50;
            this.label12.Text = "Identity Provider:";
            // 
            // btnSAMLLoadIdpMetadata
            // 
            this.btnSAMLLoadIdpMetadata.Location = new System.Drawing.Point(140, 127);
            this.btnSAMLLoadIdpMetadata.Name = "btnSAMLLoadIdpMetadata";
            this.btnSAMLLoadIdpMetadata.Size = new System.Drawing.Size(160, 26);
            this.btnSAMLLoadIdpMetadata.TabIndex = 51;
            this.btnSAMLLoadIdpMetadata.Text = "Load IdP Metadata...";
            // 
            // btnSAMLIdPViewEdit
            // 
            this.btnSAMLIdPViewEdit.Location = new System.Drawing.Point(310, 127);
            this.btnSAMLIdPViewEdit.Name = "btnSAMLIdPViewEdit";
            this.btnSAMLIdPViewEdit.Size = new System.Drawing.Size(120, 26);
            this.btnSAMLIdPViewEdit.TabIndex = 52;
            this.btnSAMLIdPViewEdit.Text = "View / Edit...";
            // 
            // lnkSAMLDocs
            // 
            this.lnkSAMLDocs.AutoSize = true;
            this.lnkSAMLDocs.Location = new System.Drawing.Point(20, 175);
            this.lnkSAMLDocs.Name = "lnkSAMLDocs";
            this.lnkSAMLDocs.TabIndex = 53;
            // 
            // tpSettings
            // 
            this.tpSettings.Controls.Add(this.label13);
            this.tpSettings.Controls.Add(this.tbFilter);
            this.tpSettings.Controls.Add(this.dgvSettings);
            this.tpSettings.Location = new System.Drawing.Point(4, 22);
            this.tpSettings.Name = "tpSettings";
            this.tpSettings.Size = new System.Drawing.Size(768, 490);
            this.tpSettings.TabIndex = 54;
            this.tpSettings.Text = "Settings";
            this.tpSettings.UseVisualStyleBackColor = true;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(20, 23);
            this.label13.Name = "label13";
            this.label13.TabIndex = 55;
            this.label13.Text = "Filter:";
            // 
            // tbFilter
            // 
            this.tbFilter.Location = new System.Drawing.Point(70, 20);
            this.tbFilter.Name = "tbFilter";
            this.tbFilter.Size = new System.Drawing.Size(300, 20);
            this.tbFilter.TabIndex = 56;
            // 
            // dgvSettings
            // 
            this.dgvSettings.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colCategory,
            this.colKey,
            this.colValue,
            this.colDefault});
            this.dgvSettings.Location = new System.Drawing.Point(20, 50);
            this.dgvSettings.Name = "dgvSettings";
            this.dgvSettings.Size = new System.Drawing.Size(728, 420);
            this.dgvSettings.TabIndex = 57;
            this.dgvSettings.AllowUserToAddRows = false;
            this.dgvSettings.AllowUserToDeleteRows = false;
            this.dgvSettings.RowHeadersVisible = false;
            // 
            // colCategory
            // 
            this.colCategory.HeaderText = "Category";
            this.colCategory.Name = "colCategory";
            this.colCategory.ReadOnly = true;
            this.colCategory.Width = 150;
            // 
            // colKey
            // 
            this.colKey.HeaderText = "Key";
            this.colKey.Name = "colKey";
            this.colKey.ReadOnly = true;
            this.colKey.Width = 220;
            // 
            // colValue
            // 
            this.colValue.HeaderText = "Value";
            this.colValue.Name = "colValue";
            this.colValue.Width = 200;
            // 
            // colDefault
            // 
            this.colDefault.HeaderText = "Default";
            this.colDefault.Name = "colDefault";
            this.colDefault.ReadOnly = true;
            this.colDefault.Width = 150;
            // 
            // tpTools
            // 
            this.tpTools.Controls.Add(this.label14);
            this.tpTools.Controls.Add(this.tbServiceStatus);
            this.tpTools.Controls.Add(this.btnServiceStart);
            this.tpTools.Controls.Add(this.btnServiceStop);
            this.tpTools.Controls.Add(this.btnServiceRestart);
            this.tpTools.Controls.Add(this.btnOpenMainLog);
            this.tpTools.Controls.Add(this.btnOpenDBUpgradeLog);
            this.tpTools.Controls.Add(this.btnOpenConfigDir);
            this.tpTools.Location = new System.Drawing.Point(4, 22);
            this.tpTools.Name = "tpTools";
            this.tpTools.Size = new System.Drawing.Size(768, 490);
            this.tpTools.TabIndex = 58;
            this.tpTools.Text = "Tools";
            this.tpTools.UseVisualStyleBackColor = true;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(20, 23);
            this.label14.Name = "label14";
            this.label14.TabIndex = 59;
            this.label14.Text = "Service Status:";
            // 
            // tbServiceStatus
            // 
            this.tbServiceStatus.Location = new System.Drawing.Point(140, 20);
            this.tbServiceStatus.Name = "tbServiceStatus";
            this.tbServiceStatus.Size = new System.Drawing.Size(300, 20);
            this.tbServiceStatus.TabIndex = 60;
            this.tbServiceStatus.ReadOnly = true;
            // 
            // btnServiceStart
            // 
            this.btnServiceStart.Location = new System.Drawing.Point(140, 50);
            this.btnServiceStart.Name = "btnServiceStart";
            this.btnServiceStart.Size = new System.Drawing.Size(95, 28);
            this.btnServiceStart.TabIndex = 61;
            this.btnServiceStart.Text = "Start";
            // 
            // btnServiceStop
            // 
            this.btnServiceStop.Location = new System.Drawing.Point(242, 50);
            this.btnServiceStop.Name = "btnServiceStop";
            this.btnServiceStop.Size = new System.Drawing.Size(95, 28);
            this.btnServiceStop.TabIndex = 62;
            this.btnServiceStop.Text = "Stop";
            // 
            // btnServiceRestart
            // 
            this.btnServiceRestart.Location = new System.Drawing.Point(345, 50);
            this.btnServiceRestart.Name = "btnServiceRestart";
            this.btnServiceRestart.Size = new System.Drawing.Size(95, 28);
            this.btnServiceRestart.TabIndex = 63;
            this.btnServiceRestart.Text = "Restart";
            // 
            // btnOpenMainLog
            // 
            this.btnOpenMainLog.Location = new System.Drawing.Point(140, 110);
            this.btnOpenMainLog.Name = "btnOpenMainLog";
            this.btnOpenMainLog.Size = new System.Drawing.Size(300, 28);
            this.btnOpenMainLog.TabIndex = 64;
            this.btnOpenMainLog.Text = "Open OVERLAPS Log";
            // 
            // btnOpenDBUpgradeLog
            // 
            this.btnOpenDBUpgradeLog.Location = new System.Drawing.Point(140, 145);
            this.btnOpenDBUpgradeLog.Name = "btnOpenDBUpgradeLog";
            this.btnOpenDBUpgradeLog.Size = new System.Drawing.Size(300, 28);
            this.btnOpenDBUpgradeLog.TabIndex = 65;
            this.btnOpenDBUpgradeLog.Text = "Open Database Upgrade Log";
            // 
            // btnOpenConfigDir
            // 
            this.btnOpenConfigDir.Location = new System.Drawing.Point(140, 180);
            this.btnOpenConfigDir.Name = "btnOpenConfigDir";
            this.btnOpenConfigDir.Size = new System.Drawing.Size(300, 28);
            this.btnOpenConfigDir.TabIndex = 66;
            this.btnOpenConfigDir.Text = "Open Configuration Folder";
            // 
            // tpUsersAndGroups
            // 
            this.tpUsersAndGroups.Controls.Add(this.dgvUsersAndGroups);
            this.tpUsersAndGroups.Controls.Add(this.btnAddUser);
            this.tpUsersAndGroups.Controls.Add(this.btnRemoveUser);
            this.tpUsersAndGroups.Controls.Add(this.gbUserInfo);
            this.tpUsersAndGroups.Location = new System.Drawing.Point(4, 22);
            this.tpUsersAndGroups.Name = "tpUsersAndGroups";
            this.tpUsersAndGroups.Size = new System.Drawing.Size(768, 490);
            this.tpUsersAndGroups.TabIndex = 67;
            this.tpUsersAndGroups.Text = "Users and Groups";
            this.tpUsersAndGroups.UseVisualStyleBackColor = true;
            // 
            // dgvUsersAndGroups
            // 
            this.dgvUsersAndGroups.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.colName,
            this.colGroup,
            this.colAdmin});
            this.dgvUsersAndGroups.Location = new System.Drawing.Point(20, 20);
            this.dgvUsersAndGroups.Name = "dgvUsersAndGroups";
            this.dgvUsersAndGroups.Size = new System.Drawing.Size(450, 410);
            this.dgvUsersAndGroups.TabIndex = 68;
            this.dgvUsersAndGroups.AllowUserToAddRows = false;
            this.dgvUsersAndGroups.AllowUserToDeleteRows = false;
            this.dgvUsersAndGroups.MultiSelect = false;
            this.dgvUsersAndGroups.ReadOnly = true;
            this.dgvUsersAndGroups.RowHeadersVisible = false;
            this.dgvUsersAndGroups.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            // 
            // colName
            // 
            this.colName.HeaderText = "Name";
            this.colName.Name = "colName";
            this.colName.ReadOnly = true;
            this.colName.Width = 320;
            // 
            // colGroup
            // 
            this.colGroup.HeaderText = "Group";
            this.colGroup.Name = "colGroup";
            this.colGroup.ReadOnly = true;
            this.colGroup.Width = 60;
            // 
            // colAdmin
            // 
            this.colAdmin.HeaderText = "Admin";
            this.colAdmin.Name = "colAdmin";
            this.colAdmin.ReadOnly = true;
            this.colAdmin.Width = 60;
            // 
            // btnAddUser
            // 
            this.btnAddUser.Location = new System.Drawing.Point(20, 440);
            this.btnAddUser.Name = "btnAddUser";
            this.btnAddUser.Size = new System.Drawing.Size(100, 28);
            this.btnAddUser.TabIndex = 69;
            this.btnAddUser.Text = "Add";
            // 
            // btnRemoveUser
            // 
            this.btnRemoveUser.Location = new System.Drawing.Point(130, 440);
            this.btnRemoveUser.Name = "btnRemoveUser";
            this.btnRemoveUser.Size = new System.Drawing.Size(100, 28);
            this.btnRemoveUser.TabIndex = 70;
            this.btnRemoveUser.Text = "Remove";
            // 
            // gbUserInfo
            // 
            this.gbUserInfo.Controls.Add(this.label15);
            this.gbUserInfo.Controls.Add(this.tbUserDomain);
            this.gbUserInfo.Controls.Add(this.label16);
            this.gbUserInfo.Controls.Add(this.tbUsername);
            this.gbUserInfo.Controls.Add(this.cbAdmin);
            this.gbUserInfo.Controls.Add(this.cbTFA);
            this.gbUserInfo.Controls.Add(this.btnDisableTFA);
            this.gbUserInfo.Controls.Add(this.btnUserSave);
            this.gbUserInfo.Location = new System.Drawing.Point(490, 20);
            this.gbUserInfo.Name = "gbUserInfo";
            this.gbUserInfo.Size = new System.Drawing.Size(258, 230);
            this.gbUserInfo.TabIndex = 71;
            this.gbUserInfo.Text = "User / Group";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point(15, 28);
            this.label15.Name = "label15";
            this.label15.TabIndex = 72;
            this.label15.Text = "Domain:";
            // 
            // tbUserDomain
            // 
            this.tbUserDomain.Location = new System.Drawing.Point(90, 25);
            this.tbUserDomain.Name = "tbUserDomain";
            this.tbUserDomain.Size = new System.Drawing.Size(150, 20);
            this.tbUserDomain.TabIndex = 73;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(15, 58);
            this.label16.Name = "label16";
            this.label16.TabIndex = 74;
            this.label16.Text = "Username:";
            // 
            // tbUsername
            // 
            this.tbUsername.Location = new System.Drawing.Point(90, 55);
            this.tbUsername.Name = "tbUsername";
            this.tbUsername.Size = new System.Drawing.Size(150, 20);
            this.tbUsername.TabIndex = 75;
            // 
            // cbAdmin
            // 
            this.cbAdmin.AutoSize = true;
            this.cbAdmin.Location = new System.Drawing.Point(90, 85);
            this.cbAdmin.Name = "cbAdmin";
            this.cbAdmin.TabIndex = 76;
            this.cbAdmin.Text = "Administrator";
            // 
            // cbTFA
            // 
            this.cbTFA.AutoSize = true;
            this.cbTFA.Location = new System.Drawing.Point(90, 110);
            this.cbTFA.Name = "cbTFA";
            this.cbTFA.TabIndex = 77;
            this.cbTFA.Text = "Two Factor Enabled";
            this.cbTFA.Enabled = false;
            // 
            // btnDisableTFA
            // 
            this.btnDisableTFA.Location = new System.Drawing.Point(90, 138);
            this.btnDisableTFA.Name = "btnDisableTFA";
            this.btnDisableTFA.Size = new System.Drawing.Size(150, 28);
            this.btnDisableTFA.TabIndex = 78;
            this.btnDisableTFA.Text = "Disable Two Factor";
            // 
            // btnUserSave
            // 
            this.btnUserSave.Location = new System.Drawing.Point(90, 185);
            this.btnUserSave.Name = "btnUserSave";
            this.btnUserSave.Size = new System.Drawing.Size(150, 28);
            this.btnUserSave.TabIndex = 79;
            this.btnUserSave.Text = "Save";
            // 
            // frmOLConfig
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 540);
            this.Controls.Add(this.lblPleaseWait);
            this.Controls.Add(this.tcConfig);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Name = "frmOLConfig";
            this.Text = "OVERLAPS Configuration";
            ((System.ComponentModel.ISupportInitialize)(this.numPortLDAP)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortGC)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortLDAPSSL)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numPortGCSSL)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numHostHTTPPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numHostHTTPSPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvHostAddresses)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvHTTPBindings)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvSettings)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dgvUsersAndGroups)).EndInit();
            this.tcConfig.ResumeLayout(false);
            this.tpActiveDirectory.ResumeLayout(false);
            this.tpActiveDirectory.PerformLayout();
            this.tpHost.ResumeLayout(false);
            this.tpHost.PerformLayout();
            this.tpHTTPS.ResumeLayout(false);
            this.tpHTTPS.PerformLayout();
            this.tpKerberos.ResumeLayout(false);
            this.tpKerberos.PerformLayout();
            this.gbKerberosHTTPS.ResumeLayout(false);
            this.gbKerberosHTTPS.PerformLayout();
            this.tpSAML.ResumeLayout(false);
            this.tpSAML.PerformLayout();
            this.tpSettings.ResumeLayout(false);
            this.tpSettings.PerformLayout();
            this.tpTools.ResumeLayout(false);
            this.tpTools.PerformLayout();
            this.tpUsersAndGroups.ResumeLayout(false);
            this.tpUsersAndGroups.PerformLayout();
            this.gbUserInfo.ResumeLayout(false);
            this.gbUserInfo.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        internal System.Windows.Forms.TabControl tcConfig;
        internal System.Windows.Forms.Label lblPleaseWait;
        internal System.Windows.Forms.TabPage tpActiveDirectory;
        private System.Windows.Forms.Label label1;
        internal System.Windows.Forms.NumericUpDown numPortLDAP;
        private System.Windows.Forms.Label label2;
        internal System.Windows.Forms.NumericUpDown numPortGC;
        private System.Windows.Forms.Label label3;
        internal System.Windows.Forms.NumericUpDown numPortLDAPSSL;
        private System.Windows.Forms.Label label4;
        internal System.Windows.Forms.NumericUpDown numPortGCSSL;
        internal System.Windows.Forms.CheckBox cbEnableLDAPSSL;
        internal System.Windows.Forms.Button btnADClearCredentials;
        internal System.Windows.Forms.TabPage tpHost;
        private System.Windows.Forms.Label label5;
        internal System.Windows.Forms.NumericUpDown numHostHTTPPort;
        private System.Windows.Forms.Label label6;
        internal System.Windows.Forms.NumericUpDown numHostHTTPSPort;
        private System.Windows.Forms.Label label7;
        internal System.Windows.Forms.DataGridView dgvHostAddresses;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colURI;
        internal System.Windows.Forms.DataGridViewCheckBoxColumn colEnabled;
        internal System.Windows.Forms.Button btnHostAddAddress;
        internal System.Windows.Forms.Button btnHostDelete;
        internal System.Windows.Forms.TabPage tpHTTPS;
        internal System.Windows.Forms.DataGridView dgvHTTPBindings;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colHostname;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colPort;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colType;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colCertHash;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colLegacy;
        internal System.Windows.Forms.Button btnHTTPSNewBinding;
        internal System.Windows.Forms.Button btnHTTPSDeleteBinding;
        internal System.Windows.Forms.Button btnHTTPSToggleStatus;
        internal System.Windows.Forms.CheckBox cbHTTPSIncludeLegacy;
        internal System.Windows.Forms.Label lblHTTPSLegacyExplain;
        internal System.Windows.Forms.TabPage tpKerberos;
        private System.Windows.Forms.Label label8;
        internal System.Windows.Forms.TextBox tbKerberosHostname;
        private System.Windows.Forms.Label label9;
        internal System.Windows.Forms.TextBox tbKerberosAccount;
        internal System.Windows.Forms.Button btnKerberosRefresh;
        private System.Windows.Forms.Label label10;
        internal System.Windows.Forms.TextBox tbKerberosStatusHTTP;
        internal System.Windows.Forms.Button btnEnableKerberosHTTP;
        internal System.Windows.Forms.Button btnDisableKerberosHTTP;
        internal System.Windows.Forms.GroupBox gbKerberosHTTPS;
        internal System.Windows.Forms.TextBox tbKerberosStatusHTTPS;
        internal System.Windows.Forms.Button btnEnableKerberosHTTPS;
        internal System.Windows.Forms.Button btnDisableKerberosHTTPS;
        internal System.Windows.Forms.TabPage tpSAML;
        internal System.Windows.Forms.RadioButton rbSAMLDisabled;
        internal System.Windows.Forms.RadioButton rbSAMLEnabled;
        private System.Windows.Forms.Label label11;
        internal System.Windows.Forms.ComboBox cbSAMLSelectCert;
        internal System.Windows.Forms.Button btnSAMLCertFromFile;
        internal System.Windows.Forms.Button btnSAMLCertPaste;
        private System.Windows.Forms.Label label12;
        internal System.Windows.Forms.Button btnSAMLLoadIdpMetadata;
        internal System.Windows.Forms.Button btnSAMLIdPViewEdit;
        internal System.Windows.Forms.LinkLabel lnkSAMLDocs;
        internal System.Windows.Forms.TabPage tpSettings;
        private System.Windows.Forms.Label label13;
        internal System.Windows.Forms.TextBox tbFilter;
        internal System.Windows.Forms.DataGridView dgvSettings;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colCategory;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colKey;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colValue;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colDefault;
        internal System.Windows.Forms.TabPage tpTools;
        private System.Windows.Forms.Label label14;
        internal System.Windows.Forms.TextBox tbServiceStatus;
        internal System.Windows.Forms.Button btnServiceStart;
        internal System.Windows.Forms.Button btnServiceStop;
        internal System.Windows.Forms.Button btnServiceRestart;
        internal System.Windows.Forms.Button btnOpenMainLog;
        internal System.Windows.Forms.Button btnOpenDBUpgradeLog;
        internal System.Windows.Forms.Button btnOpenConfigDir;
        internal System.Windows.Forms.TabPage tpUsersAndGroups;
        internal System.Windows.Forms.DataGridView dgvUsersAndGroups;
        internal System.Windows.Forms.DataGridViewTextBoxColumn colName;
        internal System.Windows.Forms.DataGridViewImageColumn colGroup;
        internal System.Windows.Forms.DataGridViewImageColumn colAdmin;
        internal System.Windows.Forms.Button btnAddUser;
        internal System.Windows.Forms.Button btnRemoveUser;
        internal System.Windows.Forms.GroupBox gbUserInfo;
        private System.Windows.Forms.Label label15;
        internal System.Windows.Forms.TextBox tbUserDomain;
        private System.Windows.Forms.Label label16;
        internal System.Windows.Forms.TextBox tbUsername;
        internal System.Windows.Forms.CheckBox cbAdmin;
        internal System.Windows.Forms.CheckBox cbTFA;
        internal System.Windows.Forms.Button btnDisableTFA;
        internal System.Windows.Forms.Button btnUserSave;
        internal System.Windows.Forms.ImageList ilIcons;
    }
}
