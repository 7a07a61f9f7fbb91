namespace selfsignedgen
{
	partial class frmSelfSignedGen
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
			this.lblCommonName = new System.Windows.Forms.Label();
			this.txtCommonName = new selfsignedgen.Controls.TextBoxPlaceholder();
			this.lblOrganisation = new System.Windows.Forms.Label();
			this.txtOrganisation = new selfsignedgen.Controls.TextBoxPlaceholder();
			this.lblCountry = new System.Windows.Forms.Label();
			this.txtCountry = new selfsignedgen.Controls.TextBoxPlaceholder();
			this.lblIssuerName = new System.Windows.Forms.Label();
			this.txtIssuerName = new selfsignedgen.Controls.TextBoxPlaceholder();
			this.lblSANList = new System.Windows.Forms.Label();
			this.txtSANList = new selfsignedgen.Controls.TextBoxPlaceholder();
			this.lblRSAKeyLength = new System.Windows.Forms.Label();
			this.cmbRSAKeyLength = new System.Windows.Forms.ComboBox();
			this.lblLifeTimeMonths = new System.Windows.Forms.Label();
			this.numLifeTimeMonths = new System.Windows.Forms.NumericUpDown();
			this.btnGenerate = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.numLifeTimeMonths)).BeginInit();
			this.SuspendLayout();
			// 
			// lblCommonName
			// 
			this.lblCommonName.AutoSize = true;
			this.lblCommonName.Location = new System.Drawing.Point(12, 18);
			this.lblCommonName.Name = "lblCommonName";
			this.lblCommonName.TabIndex = 0;
			this.lblCommonName.Text = "Common Name:";
			// 
			// txtCommonName
			// 
			this.txtCommonName.Location = new System.Drawing.Point(130, 15);
			this.txtCommonName.Name = "txtCommonName";
			this.txtCommonName.Size = new System.Drawing.Size(270, 20);
			this.txtCommonName.TabIndex = 1;
			// 
			// lblOrganisation
			// 
			this.lblOrganisation.AutoSize = true;
			this.lblOrganisation.Location = new System.Drawing.Point(12, 44);
			this.lblOrganisation.Name = "lblOrganisation";
			this.lblOrganisation.TabIndex = 2;
			this.lblOrganisation.Text = "Organisation:";
			// 
			// txtOrganisation
			// 
			this.txtOrganisation.Location = new System.Drawing.Point(130, 41);
			this.txtOrganisation.Name = "txtOrganisation";
			this.txtOrganisation.Size = new System.Drawing.Size(270, 20);
			this.txtOrganisation.TabIndex = 3;
			// 
			// lblCountry
			// 
			this.lblCountry.AutoSize = true;
			this.lblCountry.Location = new System.Drawing.Point(12, 70);
			this.lblCountry.Name = "lblCountry";
			this.lblCountry.TabIndex = 4;
			this.lblCountry.Text = "Country:";
			// 
			// txtCountry
			// 
			this.txtCountry.Location = new System.Drawing.Point(130, 67);
			this.txtCountry.MaxLength = 2;
			this.txtCountry.Name = "txtCountry";
			this.txtCountry.Size = new System.Drawing.Size(270, 20);
			this.txtCountry.TabIndex = 5;
			// 
			// lblIssuerName
			// 
			this.lblIssuerName.AutoSize = true;
			this.lblIssuerName.Location = new System.Drawing.Point(12, 96);
			this.lblIssuerName.Name = "lblIssuerName";
			this.lblIssuerName.TabIndex = 6;
			this.lblIssuerName.Text = "Issuer Name:";
			// 
			// txtIssuerName
			// 
			this.txtIssuerName.Location = new System.Drawing.Point(130, 93);
			this.txtIssuerName.Name = "txtIssuerName";
			this.txtIssuerName.Size = new System.Drawing.Size(270, 20);
			this.txtIssuerName.TabIndex = 7;
			// 
			// lblSANList
			// 
			this.lblSANList.AutoSize = true;
			this.lblSANList.Location = new System.Drawing.Point(12, 122);
			this.lblSANList.Name = "lblSANList";
			this.lblSANList.TabIndex = 8;
			this.lblSANList.Text = "Alternative Names:";
			// 
			// txtSANList
			// 
			this.txtSANList.Location = new System.Drawing.Point(130, 119);
			this.txtSANList.AcceptsReturn = true;
			this.txtSANList.Multiline = true;
			this.txtSANList.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this.txtSANList.Name = "txtSANList";
			this.txtSANList.Size = new System.Drawing.Size(270, 80);
			this.txtSANList.TabIndex = 9;
			// 
			// lblRSAKeyLength
			// 
			this.lblRSAKeyLength.AutoSize = true;
			this.lblRSAKeyLength.Location = new System.Drawing.Point(12, 208);
			this.lblRSAKeyLength.Name = "lblRSAKeyLength";
			this.lblRSAKeyLength.TabIndex = 10;
			this.lblRSAKeyLength.Text = "RSA Key Length:";
			// 
			// cmbRSAKeyLength
			// 
			this.cmbRSAKeyLength.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbRSAKeyLength.FormattingEnabled = true;
			this.cmbRSAKeyLength.Items.AddRange(new object[] {
            "2048",
            "3072",
            "4096"});
			this.cmbRSAKeyLength.Location = new System.Drawing.Point(130, 205);
			this.cmbRSAKeyLength.Name = "cmbRSAKeyLength";
			this.cmbRSAKeyLength.Size = new System.Drawing.Size(100, 21);
			this.cmbRSAKeyLength.TabIndex = 11;
			// 
			// lblLifeTimeMonths
			// 
			this.lblLifeTimeMonths.AutoSize = true;
			this.lblLifeTimeMonths.Location = new System.Drawing.Point(12, 235);
			this.lblLifeTimeMonths.Name = "lblLifeTimeMonths";
			this.lblLifeTimeMonths.TabIndex = 12;
			this.lblLifeTimeMonths.Text = "Lifetime (Months):";
			// 
			// numLifeTimeMonths
			// 
			this.numLifeTimeMonths.Location = new System.Drawing.Point(130, 232);
			this.numLifeTimeMonths.Maximum = new decimal(new int[] {
            120,
            0,
            0,
            0});
			this.numLifeTimeMonths.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
			this.numLifeTimeMonths.Name = "numLifeTimeMonths";
			this.numLifeTimeMonths.Size = new System.Drawing.Size(100, 20);
			this.numLifeTimeMonths.TabIndex = 13;
			this.numLifeTimeMonths.Value = new decimal(new int[] {
            24,
            0,
            0,
            0});
			// 
			// btnGenerate
			// 
			this.btnGenerate.Location = new System.Drawing.Point(280, 266);
			this.btnGenerate.Name = "btnGenerate";
			this.btnGenerate.Size = new System.Drawing.Size(120, 23);
			this.btnGenerate.TabIndex = 14;
			this.btnGenerate.Text = "Generate";
			this.btnGenerate.UseVisualStyleBackColor = true;
			this.btnGenerate.Click += new System.EventHandler(this.btnGenerate_Click);
			// 
			// frmSelfSignedGen
			// 
			this.AcceptButton = this.btnGenerate;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(414, 301);
			this.Controls.Add(this.lblCommonName);
			this.Controls.Add(this.txtCommonName);
			this.Controls.Add(this.lblOrganisation);
			this.Controls.Add(this.txtOrganisation);
			this.Controls.Add(this.lblCountry);
			this.Controls.Add(this.txtCountry);
			this.Controls.Add(this.lblIssuerName);
			this.Controls.Add(this.txtIssuerName);
			this.Controls.Add(this.lblSANList);
			this.Controls.Add(this.txtSANList);
			this.Controls.Add(this.lblRSAKeyLength);
			this.Controls.Add(this.cmbRSAKeyLength);
			this.Controls.Add(this.lblLifeTimeMonths);
			this.Controls.Add(this.numLifeTimeMonths);
			this.Controls.Add(this.btnGenerate);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "frmSelfSignedGen";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Self-Signed Certificate Generator";
			this.Load += new System.EventHandler(this.frmSelfSignedGen_Load);
			((System.ComponentModel.ISupportInitialize)(this.numLifeTimeMonths)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label lblCommonName;
		private selfsignedgen.Controls.TextBoxPlaceholder txtCommonName;
		private System.Windows.Forms.Label lblOrganisation;
		private selfsignedgen.Controls.TextBoxPlaceholder txtOrganisation;
		private System.Windows.Forms.Label lblCountry;
		private selfsignedgen.Controls.TextBoxPlaceholder txtCountry;
		private System.Windows.Forms.Label lblIssuerName;
		private selfsignedgen.Controls.TextBoxPlaceholder txtIssuerName;
		private System.Windows.Forms.Label lblSANList;
		private selfsignedgen.Controls.TextBoxPlaceholder txtSANList;
		private System.Windows.Forms.Label lblRSAKeyLength;
		private System.Windows.Forms.ComboBox cmbRSAKeyLength;
		private System.Windows.Forms.Label lblLifeTimeMonths;
		private System.Windows.Forms.NumericUpDown numLifeTimeMonths;
		private System.Windows.Forms.Button btnGenerate;
	}
}
