/*
 * Collects certificate details from the form, checks and normalises them in GetCertificateInfo,
 * and hands them to the modCertGenProcess dialog. Generation is started from that dialog's Shown
 * event, while this form waits on ShowDialog for it to close. A certificate returned with OK is
 * added to the Local Computer Personal store, and its thumbprint or a failure message is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using selfsignedgen.Modals;
using zentenix.system.Security;

namespace selfsignedgen
{
	public partial class frmSelfSignedGen : Form
	{
		/// <summary>
		/// The values typed into the form, handed to modCertGenProcess.
		/// </summary>
		public class CertificateInfo
		{
			public string CommonName { get; set; }
			public string Organisation { get; set; }
			public string Country { get; set; }
			public string IssuerName { get; set; }
			public List<string> SANList { get; set; }
			public int RSAKeyLength { get; set; }
			public int LifeTimeMonths { get; set; }
		}

		public frmSelfSignedGen()
		{
			InitializeComponent();
			// Selecting the first entry, 2048, keeps cmbRSAKeyLength.Text a number for the
			// Int32.Parse in GetCertificateInfo; the drop-down list style allows no typed text.
			this.cmbRSAKeyLength.SelectedIndex = 0;
		}

		private void frmSelfSignedGen_Load(object sender, EventArgs e)
		{
			// The placeholder labels are siblings of their boxes, so they are added once the boxes
			// have a parent.
			txtCommonName.PlaceholderText = "e.g. overlaps.mynetwork.com";
			txtOrganisation.PlaceholderText = "Optional";
			txtCountry.PlaceholderText = "Optional, e.g. GB";
			txtIssuerName.PlaceholderText = "Same as the Common Name";
			txtSANList.PlaceholderText = "One host name or IP address per line";
		}

		/// <summary>
		/// Returns null when the Common Name is blank. A blank Issuer Name means the Common Name.
		/// </summary>
		internal CertificateInfo GetCertificateInfo()
		{
			if (String.IsNullOrWhiteSpace(txtCommonName.Text))
			{
				MessageBox.Show(this, "Please enter a Common Name.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}

			// Each text value is trimmed; SAN lines are trimmed and blank ones dropped, so the
			// lines "a", "", " b " give ["a", "b"]. The numeric box limits the lifetime to 1 to
			// 120 months, starting at 24.
			return new CertificateInfo()
			{
				CommonName = txtCommonName.Text.Trim(),
				Organisation = txtOrganisation.Text.Trim(),
				Country = txtCountry.Text.Trim(),
				IssuerName = String.IsNullOrWhiteSpace(txtIssuerName.Text) ? txtCommonName.Text.Trim() : txtIssuerName.Text.Trim(),
				SANList = txtSANList.Lines.Select(l => l.Trim()).Where(l => l.Length > 0).ToList(),
				RSAKeyLength = Int32.Parse(cmbRSAKeyLength.Text),
				LifeTimeMonths = (int)numLifeTimeMonths.Value
			};
		}

		private void btnGenerate_Click(object sender, EventArgs e)
		{
			CertificateInfo certInfo = GetCertificateInfo();
			if (certInfo == null)
			{
				return;
			}

			using (modCertGenProcess process = new modCertGenProcess(certInfo))
			{
				// Starting from Shown means the work begins once the dialog is first displayed,
				// not before ShowDialog shows it.
				process.Shown += (s, a) => process.Start();
				// A cancelled dialog, or OK without a certificate, returns here with nothing
				// stored.
				if (process.ShowDialog(this) != DialogResult.OK || process.GeneratedCertificate == null)
				{
					return;
				}

				// Stored where "olconfig https /thumbprint" looks for it.
				if (PublicKeyInfrastructure.AddCertificateToStore(process.GeneratedCertificate, StoreName.My))
				{
					MessageBox.Show(this, String.Format("The certificate was added to the Local Computer Personal store.\r\n\r\nThumbprint: {0}", process.GeneratedCertificate.Thumbprint), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					MessageBox.Show(this, "The certificate could not be added to the Local Computer Personal store.", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
		}
	}
}
