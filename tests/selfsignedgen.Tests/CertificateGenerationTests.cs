/*
 * Checks that the text typed into the generator window becomes the certificate that
 * modCertGenProcess produces. The constructor starts Xvfb on a random display when DISPLAY is
 * unset, and Dispose stops it. The test fills the common-name and alternative-name boxes and calls
 * the window's private GetCertificateInfo by reflection. It hands the result to modCertGenProcess,
 * pumps messages until success, and parses the certificate with BouncyCastle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Org.BouncyCastle.X509;
using selfsignedgen.Modals;
using Xunit;

namespace selfsignedgen.Tests
{
	/// <summary>
	/// Fills frmSelfSignedGen's fields and runs modCertGenProcess on what the form gathers. WinForms
	/// needs an X display: DISPLAY is used when set, otherwise the test starts its own Xvfb.
	/// </summary>
	public class CertificateGenerationTests : IDisposable
	{
		private Process xvfb;

		public CertificateGenerationTests()
		{
			if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
			{
				// The display number falls between 150 and 249.
				int display = 150 + new Random().Next(100);
				xvfb = Process.Start(new ProcessStartInfo("Xvfb", $":{display} -screen 0 1024x768x24") { UseShellExecute = false });
				// Waits up to 100 × 50 ms, five seconds, for the X socket file to appear; DISPLAY
				// is set either way.
				for (int i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{display}"); i++)
				{
					Thread.Sleep(50);
				}
				Environment.SetEnvironmentVariable("DISPLAY", $":{display}");
			}
		}

		public void Dispose()
		{
			if (xvfb != null && !xvfb.HasExited)
			{
				xvfb.Kill();
			}
		}

		[Fact]
		public void TypedFieldsBecomeTheCertificate_BlankIssuerAndOrganisationLeftOut()
		{
			using (frmSelfSignedGen form = new frmSelfSignedGen())
			{
				form.Controls.Find("txtCommonName", true)[0].Text = "overlaps.test.lan";
				// Four lines, one of them blank and one a padded address. The assertion below
				// expects three names, trimmed and in the order typed.
				form.Controls.Find("txtSANList", true)[0].Text = "overlaps.test.lan\r\n\r\n 127.0.0.1 \r\ndc1.test.lan";
				var certInfo = (frmSelfSignedGen.CertificateInfo)typeof(frmSelfSignedGen)
					.GetMethod("GetCertificateInfo", BindingFlags.Instance | BindingFlags.NonPublic)
					.Invoke(form, null);

				using (modCertGenProcess process = new modCertGenProcess(certInfo))
				{
					process.Show();
					process.Start();
					// Pumps messages while waiting, for at most 1200 × 50 ms, one minute.
					for (int i = 0; i < 1200 && !process.Success; i++)
					{
						Application.DoEvents();
						Thread.Sleep(50);
					}

					Assert.True(process.Success);
					X509Certificate cert = new X509CertificateParser().ReadCertificate(process.GeneratedCertificate.RawData);
					Assert.Equal("CN=overlaps.test.lan", cert.SubjectDN.ToString());
					Assert.Equal("CN=overlaps.test.lan", cert.IssuerDN.ToString());
					Assert.Equal(new[] { "overlaps.test.lan", "127.0.0.1", "dc1.test.lan" },
						cert.GetSubjectAlternativeNames().Select(n => n[1].ToString()).ToArray());
					// The certificate must expire 24 months after midnight UTC of the current day.
					Assert.Equal(DateTime.UtcNow.Date.AddMonths(24), cert.NotAfter.ToUniversalTime());
					process.Hide();
				}
			}
		}
	}
}
