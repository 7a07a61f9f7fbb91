/*
 * Runs self-signed certificate generation on a BackgroundWorker inside a modal window and logs its
 * messages to a list box. Start must be called after construction to launch the work. Progress
 * reports with percentage 0 carry log text, and a report of 100 ends the run, holding the
 * certificate on success or nothing on failure. The ProgressChanged handler turns that final
 * report into Success, GeneratedCertificate and an enabled Close button. The form refuses to close
 * until that button is clicked, after which DialogResult follows Success.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace selfsignedgen.Modals
{
	public partial class modCertGenProcess : Form
	{
		private frmSelfSignedGen.CertificateInfo CertInfo;
		private BackgroundWorker _backgroundWorker;
		/// <summary>
		/// Only the Close button sets this; until then every attempt to close the form is
		/// cancelled.
		/// </summary>
		private bool AllowClose;

		public bool Success { get; private set; }
		public X509Certificate2 GeneratedCertificate { get; private set; }

		public modCertGenProcess(frmSelfSignedGen.CertificateInfo certInfo)
		{
			InitializeComponent();
			this.CertInfo = certInfo;
			this.btnClose.Enabled = false;
			this.Success = false;

			_backgroundWorker = new BackgroundWorker();
			_backgroundWorker.WorkerReportsProgress = true;
			_backgroundWorker.WorkerSupportsCancellation = false;
			_backgroundWorker.DoWork += _backgroundWorker_DoWork;
			_backgroundWorker.ProgressChanged += _backgroundWorker_ProgressChanged;
		}

		private void modCertGenProcess_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (!AllowClose)
			{
				e.Cancel = true;
				return;
			}

			DialogResult = (Success ? DialogResult.OK : DialogResult.Cancel);

			if (_backgroundWorker != null)
			{
				_backgroundWorker.Dispose();
				_backgroundWorker = null;
			}
		}

		private void btnClose_Click(object sender, EventArgs e)
		{
			AllowClose = true;
			Close();
		}

		public void Start()
		{
			_backgroundWorker.RunWorkerAsync();
		}

		private void AddOutput(string message)
		{
			if (!String.IsNullOrWhiteSpace(message))
			{
				// Blank or whitespace messages get no timestamp, so the two " " lines written
				// after generation show up as empty spacer rows.
				message = $"{DateTime.Now:HH:mm:ss.fff}: {message}";
			}

			// DoWork calls this from the worker thread, so in that case the list box update is
			// marshalled onto the UI thread.
			if (lbCertGenOutput.InvokeRequired)
			{
				lbCertGenOutput.Invoke(new Action(() =>
				{
					lbCertGenOutput.Items.Add(message);
					// Scrolls so that the newest line is the top visible row.
					lbCertGenOutput.TopIndex = lbCertGenOutput.Items.Count - 1;
				}));
			}
			else
			{
				lbCertGenOutput.Items.Add(message);
				lbCertGenOutput.TopIndex = lbCertGenOutput.Items.Count - 1;
			}
		}

		private void AddOutput(string message, params object[] p)
		{
			AddOutput(String.Format(message, p));
		}
		
		private void _backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			// Percentage 0 serves only as a channel for log text and does not measure progress.
			if (e.ProgressPercentage == 0)
			{
				if (e.UserState is string message && !String.IsNullOrWhiteSpace(message))
				{
					AddOutput(message);
				}
			}
			else if (e.ProgressPercentage == 100 && e.UserState != null)
			{
				GeneratedCertificate = e.UserState as X509Certificate2;
				Success = true;
				btnClose.Enabled = true;
			}
			else
			{
				// The catch path reports 100 with no state object and ends up here, so Success
				// stays false and closing gives DialogResult.Cancel.
				Success = false;
				btnClose.Enabled = true;
			}
		}

		private void _backgroundWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			AddOutput("Starting...");
			zentenix.system.Security.SelfSignedCertificateGenerator certificateGenerator = new zentenix.system.Security.SelfSignedCertificateGenerator();
			certificateGenerator.ProgressReport += (message) =>
			{
				// Generator messages go through ReportProgress so they reach AddOutput by way of
				// the ProgressChanged handler.
				_backgroundWorker.ReportProgress(0, message);
			};

			try
			{
				X509Certificate2 cert =  certificateGenerator.GenerateSelfSignedCertificate(CertInfo.CommonName, CertInfo.Organisation, CertInfo.Country, CertInfo.IssuerName, CertInfo.SANList.ToArray(), CertInfo.RSAKeyLength, CertInfo.LifeTimeMonths);
				AddOutput(" ");
				AddOutput(" ");
				AddOutput("Generated Certificate with Thumbprint: {0}", cert.Thumbprint);
				AddOutput("You may now close this window.");
				_backgroundWorker.ReportProgress(100, cert);
			}
			catch (Exception ex)
			{
				AddOutput("Error: ({0}) {1}", ex.HResult, ex.Message);
				_backgroundWorker.ReportProgress(100);
			}
		}
	}
}
