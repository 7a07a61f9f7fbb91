/*
 * Lets the user pick and load a PKCS file, shows its details and fills the host names and IP
 * address from it. On Bind it adds the certificate to the local computer's Personal or Root store,
 * then creates an SNI binding for each host name and an IP binding, all on one port. loadedCert is
 * the state the load and bind handlers share, and the binding controls stay disabled until a load
 * returns a certificate with a private key. Bound host names without a wildcard and the bound IP
 * address are appended to the web host address list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using zentenix.http.Security;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using zentenix.system.Network;
using zentenix.system.Network.HttpApi;

namespace olconfig_gui.Modals
{
    /// <summary>
    /// Loads a PKCS certificate file and binds it to host names (SNI) and an IP address on one
    /// port, for the HTTPS tab's New Binding button. The loading and binding are the earlier HTTPS
    /// tab's (HTTPS.cs), moved into this dialog.
    /// </summary>
    internal partial class frmAddCertBinding : Form
    {
        /// <summary>
        /// This is the first item of the IP list; BtnBindCert_Click turns it into null, so only
        /// host names are bound.
        /// </summary>
        private const string IP_ADDR_DISABLED_VALUE = "Disabled (do not bind to IP)";

        /// <summary>
        /// Set by BtnHTTPSCertLoad_Click and used by BtnBindCert_Click for the store import and the
        /// thumbprint; it is null until a load returns a certificate.
        /// </summary>
        X509Certificate2 loadedCert = null;

        public frmAddCertBinding()
        {
            InitializeComponent();

            // Index 0 is the Personal (My) store; BtnBindCert_Click treats every other index as
            // the Root store.
            this.cbHTTPSCertType.SelectedIndex = 0;

            // populate list of machine IP addresses
            List<string> arrIPAddresses = zentenix.http.WebHost.GetHostIPAddresses().ToList();
            if (!arrIPAddresses.Contains("0.0.0.0"))
            {
                arrIPAddresses.Add("0.0.0.0");
            }
            this.cbBindIPAddr.Items.Add(IP_ADDR_DISABLED_VALUE);
            this.cbBindIPAddr.Items.AddRange(arrIPAddresses.ToArray());
            // Index 0 is the disabled entry, so by default only host names are bound unless the
            // user or the certificate's IP Address entry selects an address.
            this.cbBindIPAddr.SelectedIndex = 0;

            // default port is the HTTPS port, hostnames the web host's list
            int httpPort = 80;
            // The ports start at 80 and 443 and are passed by ref so GetPorts can replace them;
            // only the HTTPS port is shown.
            int httpsPort = 443;
            new PublicHostSettings().GetPorts(ref httpPort, ref httpsPort);
            this.tbBindToPort.Text = httpsPort.ToString();

            // A null or empty list leaves the box blank; names are joined with ';', one of the
            // separators that the split in both handlers accepts.
            List<string> arrHostNames = zentenix.lapsui.configuration.WebHost.ReadHostAddressList();
            if (arrHostNames != null &&
                arrHostNames.Count > 0)
            {
                this.tbBindHostname.Text = String.Join(";", arrHostNames);
            }

            // The click handlers are attached here rather than in InitializeComponent.
            this.btnHTTPSBrowse.Click += this.BtnHTTPSBrowse_Click;
            this.btnHTTPSCertLoad.Click += this.BtnHTTPSCertLoad_Click;
            this.btnBindCert.Click += this.BtnBindCert_Click;
        }

        private void BtnHTTPSBrowse_Click(object sender, EventArgs e)
        {
            // The button is disabled while the file dialog is open and enabled again after it
            // closes, whatever the user chose.
            this.btnHTTPSBrowse.Enabled = false;
            using (OpenFileDialog openDialog = new OpenFileDialog())
            {
                openDialog.CheckFileExists = true;
                openDialog.CheckPathExists = true;
                openDialog.Filter =
                    "PKCS Certificate Files (*.pfx; *.p12)|*.pfx;*.p12|All Files (*.*)|*.*";
                openDialog.Multiselect = false;
                openDialog.ShowReadOnly = true;
                openDialog.Title = "Select your PKCS Certificate File (*.pfx or *.p12)";
                if (openDialog.ShowDialog() == DialogResult.OK)
                {
                    this.tbHTTPSCertFile.Text = openDialog.FileName;
                    this.btnHTTPSCertLoad.Enabled = true;

                    if (MessageBox.Show("Load this certificate file now?",
                                        "Certificate File Selected", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        // The load handler is called directly; it ignores its sender and
                        // arguments, so null is passed for both.
                        this.BtnHTTPSCertLoad_Click(null, null);
                    }
                }
            }
            this.btnHTTPSBrowse.Enabled = true;

        }

        private void BtnHTTPSCertLoad_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(this.tbHTTPSCertFile.Text))
            {
                MessageBox.Show("You must select a valid PKCS certificate file first.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string certFile = this.tbHTTPSCertFile.Text;
            // A missing file produces only a warning and changes nothing on the form.
            if (!File.Exists(certFile))
            {
                MessageBox.Show("The specified PKCS certificate file could not be found.", "File Not Found",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string password = this.tbHTTPSCertPassword.Text;
            // A blank password becomes null, which the catch block below uses to decide whether to
            // prompt for one.
            if (String.IsNullOrWhiteSpace(password))
            {
                password = null;
            }

            CertificateStore store = new CertificateStore();
            try
            {

                // Any exception from LoadCertificate goes to the outer catch below.
                loadedCert = store.LoadCertificate(certFile, password);

                // A certificate without a private key returns here, before the binding controls
                // are enabled.
                if (!loadedCert.HasPrivateKey)
                {
                    MessageBox.Show("The specified PKCS certificate file does not contain Private Key information and cannot be used.",
                                    "Invalid Certificate",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // write info into the listbox
                this.lbHTTPSCertInfo.Items.Add("Certificate Information:");
                this.lbHTTPSCertInfo.Items.Add("  Name: " + loadedCert.FriendlyName);
                this.lbHTTPSCertInfo.Items.Add("  Issued By: " + loadedCert.Issuer);
                this.lbHTTPSCertInfo.Items.Add("  Subject: " + loadedCert.Subject);
                this.lbHTTPSCertInfo.Items.Add("  Thumbprint: " + loadedCert.Thumbprint);
                this.lbHTTPSCertInfo.Items.Add("  Valid From: " + loadedCert.NotBefore.ToLongDateString() + " " +
                                                          loadedCert.NotBefore.ToLongTimeString());
                this.lbHTTPSCertInfo.Items.Add("  Valid Until: " + loadedCert.NotAfter.ToLongDateString() + " " +
                                                          loadedCert.NotAfter.ToLongTimeString());


                // autopopulate some stuff
                List<string> hostnames = new List<string>();

                // add local hostname
                string hostname = DNS.GetHostname();
                // Candidate names collect in this order: the local host name, the names already in
                // the box, then wildcard DNS names from the certificate; Distinct below drops
                // repeats.
                if (!String.IsNullOrWhiteSpace(hostname))
                {
                    hostnames.Add(hostname);
                }

                // add string
                if (!String.IsNullOrWhiteSpace(this.tbBindHostname.Text))
                {
                    // Splits on ';', ',' or space and drops empty entries, so "web1;web2, web3"
                    // gives three names.
                    string[] hosts = this.tbBindHostname.Text.Split(new char[] { ';', ',', ' '},
                                                                                StringSplitOptions.RemoveEmptyEntries);
                    hostnames.AddRange(hosts);
                }


                string ipaddr = null;

                // look in any extensions for useful bits to extract
                try
                {
                    // If enumerating or formatting an extension throws, the outer try keeps
                    // whatever names and address were already gathered; the inner try skips only a
                    // single bad line.
                    var extenum = loadedCert.Extensions.GetEnumerator();
                    while (extenum.MoveNext())
                        {
                        X509Extension ext = extenum.Current;

                        AsnEncodedData asndata = new AsnEncodedData(ext.Oid, ext.RawData);
                        // Format(true) renders the extension as several lines; each non-blank line
                        // is listed and checked for names.
                        string[] strdata = asndata.Format(true).Split(new char[] { '\n' });

                        foreach (var data in strdata)
                        {
                            if (!String.IsNullOrWhiteSpace(data))
                            {
                                this.lbHTTPSCertInfo.Items.Add("  " + ext.Oid.FriendlyName + ": " + data);

                                try
                                {
                                    // Only DNS names containing '*' are taken: "DNS
                                    // Name=*.corp.local" adds "*.corp.local" after the
                                    // nine-character prefix, while plain names are only shown.
                                    if (data.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase) &&
                                        data.Contains("*"))
                                    {
                                        hostnames.Add(data.Substring(9));
                                    }
                                    else if (data.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Strips the eleven-character "IP Address=" prefix; when
                                        // the certificate holds several addresses, the last one
                                        // wins.
                                        ipaddr = data.Substring(11);
                                    }
                                } catch(Exception) { }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // ignore any exceptions
                }


                // output info...
                if (hostnames.Count > 0)
                {
                    this.tbBindHostname.Text = String.Join(";", hostnames.Distinct());
                }
                // The address is selected only when it matches an item exactly; otherwise the
                // current selection stays.
                if (!String.IsNullOrWhiteSpace(ipaddr) && this.cbBindIPAddr.Items.Count > 0)
                {
                    for (int idx = 0; idx < this.cbBindIPAddr.Items.Count; idx++)
                    {
                        if ((this.cbBindIPAddr.Items[idx] as string) == ipaddr)
                        {
                            this.cbBindIPAddr.SelectedIndex = idx;
                            break;
                        }
                    }
                }

                // The binding controls become usable only once a certificate with a private key
                // has been loaded.
                this.tbBindHostname.Enabled = true;
                this.cbBindIPAddr.Enabled = true;
                this.tbBindToPort.Enabled = true;
                this.btnBindCert.Enabled = true;

            }
            catch (Exception ex)
            {
                // This one HResult is handled as a password problem; any other error is shown as a
                // load failure.
                if (ex.HResult == -2147024810)
                {
                    if (password == null)
                    {
                        // With no password given, the user is asked for one and the load runs
                        // again; the retry reads the password from the password box.
                        using (frmCertPassword pass = new frmCertPassword())
                        {
                            if (pass.ShowDialog(this) == DialogResult.OK)
                            {
                                this.tbHTTPSCertPassword.Text = pass.Password;
                                // Once a non-blank password is set here, a second failure ends in
                                // the warning branch rather than another prompt.
                                this.BtnHTTPSCertLoad_Click(null, null);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("The specified password is incorrect for this certificate file. Please try again.", "Password Incorrect",
                                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    MessageBox.Show("Failed to load the certificate file: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void BtnBindCert_Click(object sender, EventArgs e)
        {

            if (this.loadedCert == null)
            {
                MessageBox.Show("No certificate file loaded.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // check one of the listening options
            string hostname = this.tbBindHostname.Text;
            // Non-blank host names pass through SanitizeString with FilterFlags.AllowedChars
            // before they are split below.
            if (!string.IsNullOrWhiteSpace(hostname))
                hostname = hostname.SanitizeString(FilterFlags.AllowedChars);

            string ipaddr = this.cbBindIPAddr.SelectedItem as string;

            int port = 443;
            // A TryParse failure and values outside 1 to 65535 are both rejected; "0", "70000" and
            // "abc" all show this warning.
            if (!Int32.TryParse(this.tbBindToPort.Text, out port) ||
                port < 1 || port > 65535)
            {
                MessageBox.Show("Invalid port specified. Please enter a number between 1 and 65535 (default 443).", "Invalid Port",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (ipaddr == IP_ADDR_DISABLED_VALUE)
            {
                ipaddr = null;
            }


            // At least one target is needed: host names, an IP address or both.
            if (String.IsNullOrWhiteSpace(hostname) && String.IsNullOrWhiteSpace(ipaddr))
            {
                MessageBox.Show("You must specify either or both of a DNS hostname for the OVERLAPS server or its IP address.",
                                "Insufficient Information",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The finally block clears the wait cursor on every exit, including the return after a
            // failed import.
            this.UseWaitCursor = true;

            try
            {

                CertificateStore store = new CertificateStore();

                // add it to the specified root store
                bool isRootCert = (this.cbHTTPSCertType.SelectedIndex != 0);
                // Index 0 means Personal and any other index means Root. The same choice picks
                // StoreName for the bindings below, so they name the store the certificate was
                // added to. An import failure returns before any binding is tried.
                try {
                    if (isRootCert) {
                        store.AddToLocalComputerRootStore(this.loadedCert, true);
                    } else {
                        store.AddToLocalComputerPersonalStore(this.loadedCert, true);
                    }
                }catch(Exception ex) {
                    Log.WriteException("Failed certificate import.", ex);
                    MessageBox.Show("Failed to import the loaded certificate into your Certificate Store: " + ex.Message, "Error",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }



                // passed stays true only if every binding succeeds, and somepassed turns true on
                // any success. For example, with hosts a;b and an IP, if only b fails, passed is
                // false and somepassed is true, which gives the partial-success message.
                bool passed = true;
                bool somepassed = false;
                List<string> results = new List<string>();

                // bind to all hostnames
                if (!String.IsNullOrWhiteSpace(hostname))
                {
                    // Each host is bound separately on the same port, so one failure does not stop
                    // the rest.
                    foreach (string host in hostname.Split(new char[] { ';', ',', ' '}, StringSplitOptions.RemoveEmptyEntries))
                    {

                        try
                        {
                            // The same GUID string is passed here and to the IP binding below.
                            zentenix.system.Network.HttpApi.ServerNameIndication.BindCertificate(
                                host, port, loadedCert.Thumbprint, isRootCert ? StoreName.Root : StoreName.My,
                                "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);
                            results.Add(String.Format("{0}:{1} - Succeeded", host, port));
                            somepassed = true;

                            // add to web host hostname list
                            if (!host.Contains("*"))
                            {
                                // Only names without a '*' reach the web host address list; a
                                // wildcard binding is made but not recorded there.
                                zentenix.lapsui.configuration.WebHost.AppendHostAddressList(host, true);
                            }

                        }
                        catch (Win32Exception ex)
                        {
                            results.Add(String.Format("{0}:{1} - Failed (Error {2})", host, port, ex.HResult));
                            Log.WriteException("Win32Exception binding to {0}:{1}.", ex, host, port);
                            passed = false;
                        }
                        catch (Exception ex)
                        {
                            results.Add(String.Format("{0}:{1} - Failed (Error {2})", host, port, ex.HResult));
                            Log.WriteException("Exception binding to {0}:{1}.", ex, host, port);
                            passed = false;
                        }
                    }
                }

                // bind IP Address
                if (!String.IsNullOrWhiteSpace(ipaddr))
                {

                    try
                    {
                        IPAddressBinding.BindCertificate(
                            ipaddr, port, loadedCert.Thumbprint, isRootCert ? StoreName.Root : StoreName.My,
                            "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);
                        results.Add(String.Format("{0}:{1} - Succeeded", ipaddr, port));
                        somepassed = true;

                        // add to web host hostname list
                        zentenix.lapsui.configuration.WebHost.AppendHostAddressList(ipaddr, true);
                    }
                    catch (Win32Exception ex)
                    {
                        results.Add(String.Format("{0}:{1} - Failed (Error {2})", ipaddr, port, ex.HResult));
                        Log.WriteException("Win32Exception binding to {0}:{1}.", ex, ipaddr, port);
                        passed = false;
                    }
                    catch (Exception ex)
                    {
                        results.Add(String.Format("{0}:{1} - Failed (Error {2})", ipaddr, port, ex.HResult));
                        Log.WriteException("Exception binding to {0}:{1}.", ex, ipaddr, port);
                        passed = false;
                    }

                }

                // Full success, partial success and total failure each get their own message; both
                // failure messages list every result.
                if (passed)
                {
                    MessageBox.Show("Certificate successfully bound.", "Success",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (somepassed)
                {
                    // On partial success the bindings made stay; the HTTPS tab lists them and can
                    // delete them.
                    MessageBox.Show("Some certificate bindings could not be created, see the results below for details.\r\n" +
                                    String.Join("\r\n  ", results), "Failed",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show("The certificate bindings could not be created, see the results below for details.\r\n" +
                                    String.Join("\r\n  ", results), "Failed",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                // The HTTPS tab reloads its list when any binding was made.
                if (somepassed)
                {
                    // Setting DialogResult on a form shown with ShowDialog closes it; when nothing
                    // was bound, the dialog stays open for another try.
                    this.DialogResult = DialogResult.OK;
                }

            }
            finally
            {
                this.UseWaitCursor = false;
            }



        }
    }
}
