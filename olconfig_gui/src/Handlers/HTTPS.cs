/*
 * Runs the HTTPS tab of the configuration form. It loads a PKCS certificate file, imports it into
 * the local computer's personal or root store, binds its thumbprint to host names and an IP
 * address on a port, removes those bindings, and turns HTTPS on or off in the service
 * configuration. Refresh reads the existing bindings and the communication-security setting, then
 * decides which controls are enabled and what the status label shows; the bind, unbind, enable and
 * disable handlers call it after they change state. The certificate load handler sets loadedCert,
 * and the bind handler refuses to run while it is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using zentenix.http;
using zentenix.http.Security;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system;
using zentenix.system.ExtensionMethods;
using zentenix.system.Network;
using zentenix.system.Network.HttpApi;
using olconfig_gui.Modals;

namespace olconfig_gui.Handlers
{
    /// <summary>
    /// Reads and writes the controls of the frmOLConfig passed to the constructor, through the
    /// ConfigForm member of BaseConfigHandler.
    /// </summary>
    class HTTPS : BaseConfigHandler
    {

        /// <summary>
        /// Sentinel first item of the IP combo box. The bind and unbind handlers turn it into null,
        /// so only host name bindings are made or removed.
        /// </summary>
        private const string IP_ADDR_DISABLED_VALUE = "Disabled (do not bind to IP)";

        public HTTPS(frmOLConfig configForm) : base(configForm) { }

        /// <summary>
        /// While false, Refresh clears the certificate inputs and rebuilds the IP list, the port
        /// box and the host name box. Otherwise it only re-queries bindings.
        /// </summary>
        private bool _refreshedOnce = false;


        /// <summary>
        /// Each += adds one more subscription, so calling this twice without
        /// UnRegisterEventHandlers in between would run every handler twice per click.
        /// </summary>
        public override void RegisterEventHandlers()
        {
            ConfigForm.btnHTTPSBrowse.Click += this.BtnHTTPSBrowse_Click;
            ConfigForm.btnHTTPSCertLoad.Click += this.BtnHTTPSCertLoad_Click;
            ConfigForm.btnBindCert.Click += this.BtnBindCert_Click;
            ConfigForm.btnUnbindCert.Click += this.BtnUnbindCert_Click;
            ConfigForm.btnEnableHTTPS.Click += this.BtnEnableHTTPS_Click;
            ConfigForm.btnDisableHTTPS.Click += this.BtnDisableHTTPS_Click;
        }


        /// <summary>
        /// Detaches exactly the six handlers attached above; removing a handler that is not
        /// attached has no effect.
        /// </summary>
        public override void UnRegisterEventHandlers()
        {
            ConfigForm.btnHTTPSBrowse.Click -= this.BtnHTTPSBrowse_Click;
            ConfigForm.btnHTTPSCertLoad.Click -= this.BtnHTTPSCertLoad_Click;
            ConfigForm.btnBindCert.Click -= this.BtnBindCert_Click;
            ConfigForm.btnUnbindCert.Click -= this.BtnUnbindCert_Click;
            ConfigForm.btnEnableHTTPS.Click -= this.BtnEnableHTTPS_Click;
            ConfigForm.btnDisableHTTPS.Click -= this.BtnDisableHTTPS_Click;
        }



        /// <summary>
        /// Builds the host name list that Refresh checks for bindings. It splits the sanitized text
        /// box on ';', ',' and space, adds the host of every SNI binding whose AppId equals the
        /// fixed application id, then normalizes the result. Example: text "Host1, host1;" splits
        /// to ["Host1","host1"]; both lowercase to "host1", and Distinct leaves ["host1"].
        /// </summary>
        List<string> GetHostNames()
        {
            string hostnames = this.ConfigForm.tbBindHostname.Text;

            // Sanitizing is skipped for blank text; Split with RemoveEmptyEntries then yields an
            // empty list rather than one empty entry.
            if (!string.IsNullOrWhiteSpace(hostnames))
                hostnames = hostnames.SanitizeString(FilterFlags.AllowedChars);

            List<string> arrHostNames = hostnames.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();


            // A failed binding query is only logged, so the names typed in the box are still
            // returned.
            try {
                Log.Write("Looking for existing certificate bindings...",
                          LogCat.Trace);
                List<ServerNameIndication.SslSniInfo> existingSnis = zentenix.system.Network.HttpApi.ServerNameIndication.QueryCertificateBindings();
                // The braces are removed because each binding's AppId is compared without them.
                // string.Compare is case-sensitive, so an AppId that differs in case does not
                // count as a match.
                string appId = "{4e893f69-206d-49e3-af7e-5813a2cf0281}".Replace("{", string.Empty).Replace("}", string.Empty);
                if (existingSnis != null &&
                    existingSnis.Count > 0)
                {
                    foreach (ServerNameIndication.SslSniInfo sni in existingSnis)
                    {
                        Log.Write(
                            "Found binding for {0}:{1}, application id: {2}, thumbprint: {3}", LogCat.Trace,
                            sni.Host, sni.Port, sni.AppId, sni.Hash);
                        // Adds hosts bound for this application id only, skipping any host already
                        // listed when case is ignored.
                        if (string.Compare(sni.AppId, appId) == 0 &&
                            !arrHostNames.Exists(x => x.Equals(sni.Host, StringComparison.OrdinalIgnoreCase)))
                        {
                            arrHostNames.Add(sni.Host);
                        }
                    }
                }
            } catch(Exception ex) {
                Log.WriteException("Exception while querying existing SNIs.", ex);
            }


            // Sanitizes again (the added SNI hosts were not sanitized), lowercases, drops blanks
            // and removes duplicates that differ only in case.
            return arrHostNames
                    .Select(a => a.SanitizeString(FilterFlags.AllowedChars).ToLowerInvariant())
                    .Where(a => !String.IsNullOrWhiteSpace(a))
                    .Distinct()
                    .ToList();
        }



        /// <summary>
        /// Shows a wait message, disables the binding controls, and collects the configured ports.
        /// While _refreshedOnce is false it also rebuilds the inputs. It then looks for an existing
        /// binding by host name and by IP, and from what it finds sets the buttons and the status
        /// label. The finally block hides the wait message even if a step throws.
        /// </summary>
        public override void Refresh()
        {
            this.ShowPleaseWait("Getting HTTPS Status...");

            try
            {
                // Everything starts disabled. The host, IP and port inputs and Unbind are
                // re-enabled below only when a binding is found; Bind is enabled only by a
                // successful certificate load.
                this.ConfigForm.tbBindHostname.Enabled = false;
                this.ConfigForm.cbBindIPAddr.Enabled = false;
                this.ConfigForm.tbBindToPort.Enabled = false;
                this.ConfigForm.btnBindCert.Enabled = false;
                this.ConfigForm.btnUnbindCert.Enabled = false;
                if (!_refreshedOnce)
                {
                    this.ConfigForm.tbHTTPSCertFile.Text = "";
                    this.ConfigForm.tbHTTPSCertPassword.Text = "";
                    this.ConfigForm.cbHTTPSCertType.SelectedIndex = 0;
                }
                this.ConfigForm.btnEnableHTTPS.Enabled = false;
                this.ConfigForm.btnDisableHTTPS.Enabled = false;


                bool foundCert = false;

                // Captured before the combo box is rebuilt so the user's choice can be reselected.
                // It stays null when the list is empty.
                string selectedIPAddress = null;
                if (this.ConfigForm.cbBindIPAddr.Items.Count > 0)
                {
                    selectedIPAddress = this.ConfigForm.cbBindIPAddr.SelectedItem as string;
                }


                // get ports to bind cert to
                int httpPort = 80;
                int httpsPort = 443;

                PublicHostSettings settings = new PublicHostSettings();
                settings.GetPorts(ref httpPort,
                                  ref httpsPort);


                if (!_refreshedOnce)
                {
                    // populate list of machine IP addresses
                    List<string> arrIPAddresses = zentenix.http.WebHost.GetHostIPAddresses().ToList();
                    // The wildcard address is always offered, appended after the machine's own
                    // addresses if it is not already among them.
                    if (!arrIPAddresses.Contains("0.0.0.0"))
                    {
                        arrIPAddresses.Add("0.0.0.0");
                    }
                    this.ConfigForm.cbBindIPAddr.Items.Clear();
                    this.ConfigForm.cbBindIPAddr.Items.Add(IP_ADDR_DISABLED_VALUE);
                    if (selectedIPAddress == null ||
                        selectedIPAddress == IP_ADDR_DISABLED_VALUE)
                    {
                        // Index 0 is the sentinel. It stays selected only if the previous choice
                        // was the sentinel; with no previous choice, the loop below moves the
                        // selection on.
                        this.ConfigForm.cbBindIPAddr.SelectedIndex = 0;
                    }
                    foreach (string ipaddr in arrIPAddresses)
                    {
                        this.ConfigForm.cbBindIPAddr.Items.Add(ipaddr);
                        if (selectedIPAddress == null || selectedIPAddress == ipaddr)
                        {
                            this.ConfigForm.cbBindIPAddr.SelectedIndex = this.ConfigForm.cbBindIPAddr.Items.Count - 1;
                            selectedIPAddress = this.ConfigForm.cbBindIPAddr.SelectedItem as string;
                        }
                    }

                    // populate default port if no port is configured
                    int newPort = httpsPort;
                    if (string.IsNullOrWhiteSpace(this.ConfigForm.tbBindToPort.Text))
                    {
                        this.ConfigForm.tbBindToPort.Text = httpsPort.ToString();
                    }
                    else if (!Int32.TryParse(this.ConfigForm.tbBindToPort.Text, out newPort))
                    {
                        this.ConfigForm.tbBindToPort.Text = httpsPort.ToString();
                    }
                    else
                    {
                        httpsPort = newPort;
                    }

                    // get a list of hostnames
                    if (string.IsNullOrWhiteSpace(this.ConfigForm.tbBindHostname.Text))
                    {
                        List<string> arrHostNames = zentenix.lapsui.configuration.WebHost.ReadHostAddressList();
                        if (arrHostNames != null &&
                            arrHostNames.Count > 0)
                        {
                            this.ConfigForm.tbBindHostname.Text = String.Join(";", arrHostNames);
                        }
                    }


                    // Each merged host name is queried on httpsPort. Hosts with a binding go to
                    // goodHosts, and any one binding sets foundCert. A failure on one host is
                    // logged and the loop moves to the next.
                    List<string> hostNames = this.GetHostNames();
                    List<string> goodHosts = new List<string>();
                    if (hostNames.Count > 0){

                        try {
                            foreach(var host in hostNames) {
                                try
                                {
                                    var binding = zentenix.system.Network.HttpApi.ServerNameIndication.QueryCertificateBinding(host,
                                                                                                                                    httpsPort);
                                    if (binding != null)
                                    {
                                        foundCert = true;
                                        Log.Write(
                                            "Found an existing HTTPS binding for hostname {0} on port {1}. Thumbprint: {2}, Application: {3}.",
                                            LogCat.Inform, binding.Host, binding.Port, binding.Hash, binding.AppId);
                                        goodHosts.Add(host);
                                    }
                                    else
                                    {
                                        Log.Write("Did not find an existing HTTPS binding for hostname {0}.",
                                                  LogCat.Trace, host);
                                    }

                                } catch(Exception ex) {
                                    Log.WriteException("Exception querying certificate binding for hostname {0}.", ex, host);
                                }

                            }
                        } catch(Exception){}
                    }

                    // When at least one bound host is found, the box is narrowed to those hosts;
                    // otherwise its text is left as it was, unbound names included.
                    if (goodHosts.Count > 0)
                    {
                        this.ConfigForm.tbBindHostname.Text = String.Join(";", goodHosts);
                    }

                }


                // The IP check runs whenever an item was selected, so a binding on the IP alone
                // also counts as a found certificate.
                if (selectedIPAddress != null)
                {

                    try
                    {
                        var binding = zentenix.system.Network.HttpApi.IPAddressBinding.QueryCertificateBinding(selectedIPAddress,
                                                                                                                                httpsPort);
                        if (binding != null)
                        {
                            foundCert = true;
                            Log.Write(
                                "Found an existing HTTPS binding for IP Address {0} on port {1}. Thumbprint: {2}, Application: {3}.",
                                LogCat.Inform, binding.IPAddress, binding.Port, binding.Hash, binding.AppId);
                        }
                        else
                        {
                            Log.Write("Did not find an existing HTTPS binding for IP Address {0}.",
                                      LogCat.Trace, selectedIPAddress);
                        }

                    }
                    catch (Exception ex) {
                        Log.WriteException("Exception querying certificate binding for hostname {0}.", ex, selectedIPAddress);
                    }

                }

                // GetCommunicationSecurity fills both flags by ref; only httpsBindingEnabled is
                // read here.
                PublicHostSettings hostSettings = new PublicHostSettings();

                bool httpsBindingExists = false;
                bool httpsBindingEnabled = false;
                hostSettings.GetCommunicationSecurity(ref httpsBindingExists,
                                                      ref httpsBindingEnabled);

                // With a binding present, the setting decides which one of Enable and Disable is
                // offered, and the label shows black text for "not enabled" and green for
                // "enabled".
                if (foundCert)
                {
                    this.ConfigForm.btnUnbindCert.Enabled = true;
                    this.ConfigForm.tbBindHostname.Enabled = true;
                    this.ConfigForm.cbBindIPAddr.Enabled = true;
                    this.ConfigForm.tbBindToPort.Enabled = true;

                    if (!httpsBindingEnabled)
                    {
                        this.ConfigForm.btnEnableHTTPS.Enabled = true;
                        this.ConfigForm.lblHTTPStatus.Text = "Certificate installed, HTTPS not enabled.";
                        this.ConfigForm.lblHTTPStatus.ForeColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Black);
                    }
                    else
                    {
                        this.ConfigForm.btnDisableHTTPS.Enabled = true;
                        this.ConfigForm.lblHTTPStatus.Text = "Certificate installed, HTTPS enabled.";
                        this.ConfigForm.lblHTTPStatus.ForeColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.Green);
                    }
                }
                else
                {
                    // With no binding, both HTTPS buttons and all binding inputs stay disabled
                    // until a certificate is loaded.
                    this.ConfigForm.btnEnableHTTPS.Enabled = false;

                    this.ConfigForm.lblHTTPStatus.Text =
                        "No certificate installed.";
                    this.ConfigForm.lblHTTPStatus.ForeColor = System.Drawing.Color.FromKnownColor(System.Drawing.KnownColor.DarkRed);
                }

            }
            finally
            {
                this.HidePleaseWait();
            }
        }




        /// <summary>
        /// The button is disabled while the dialog is open so that a second click does nothing. On
        /// OK the path is stored and Load is enabled, and the user may load at once.
        /// BtnHTTPSCertLoad_Click ignores its sender and event arguments, so null is passed.
        /// </summary>
        private void BtnHTTPSBrowse_Click(object sender, EventArgs e)
        {
            this.ConfigForm.btnHTTPSBrowse.Enabled = false;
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
                    this.ConfigForm.tbHTTPSCertFile.Text = openDialog.FileName;
                    this.ConfigForm.btnHTTPSCertLoad.Enabled = true;

                    if (MessageBox.Show("Load this certificate file now?",
                                        "Certificate File Selected", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        this.BtnHTTPSCertLoad_Click(null, null);
                    }
                }
            }
            // Re-enabled whether the dialog was accepted or cancelled.
            this.ConfigForm.btnHTTPSBrowse.Enabled = true;

        }

        /// <summary>
        /// Assigned from CertificateStore.LoadCertificate by the load handler and required to be
        /// non-null by the bind handler, which imports and binds it.
        /// </summary>
        X509Certificate2 loadedCert = null;

        /// <summary>
        /// Checks the path, loads the file with the optional password and rejects a certificate
        /// without a private key. It then lists the certificate's details and extensions, prefills
        /// host names and the IP from them, and enables the bind controls. Load errors are reported
        /// in message boxes rather than thrown.
        /// </summary>
        private void BtnHTTPSCertLoad_Click(object sender, EventArgs e)
        {
            if (String.IsNullOrWhiteSpace(this.ConfigForm.tbHTTPSCertFile.Text))
            {
                MessageBox.Show("You must select a valid PKCS certificate file first.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string certFile = this.ConfigForm.tbHTTPSCertFile.Text;
            if (!File.Exists(certFile))
            {
                MessageBox.Show("The specified PKCS certificate file could not be found.", "File Not Found",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A blank password becomes null. The catch block relies on null to tell "no password
            // given", where it prompts for one, from "wrong password", where it reports an error.
            string password = this.ConfigForm.tbHTTPSCertPassword.Text;
            if (String.IsNullOrWhiteSpace(password))
            {
                password = null;
            }

            CertificateStore store = new CertificateStore();
            try
            {

                loadedCert = store.LoadCertificate(certFile, password);

                // Binding needs the private key, so such a file stops here before any control is
                // enabled.
                if (!loadedCert.HasPrivateKey)
                {
                    MessageBox.Show("The specified PKCS certificate file does not contain Private Key information and cannot be used.",
                                    "Invalid Certificate",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // write info into the listbox
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("Certificate Information:");
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Name: " + loadedCert.FriendlyName);
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Issued By: " + loadedCert.Issuer);
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Subject: " + loadedCert.Subject);
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Thumbprint: " + loadedCert.Thumbprint);
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Valid From: " + loadedCert.NotBefore.ToLongDateString() + " " +
                                                          loadedCert.NotBefore.ToLongTimeString());
                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  Valid Until: " + loadedCert.NotAfter.ToLongDateString() + " " +
                                                          loadedCert.NotAfter.ToLongTimeString());


                // autopopulate some stuff
                List<string> hostnames = new List<string>();

                // add local hostname
                string hostname = DNS.GetHostname();
                if (!String.IsNullOrWhiteSpace(hostname))
                {
                    hostnames.Add(hostname);
                }

                // add string
                if (!String.IsNullOrWhiteSpace(this.ConfigForm.tbBindHostname.Text))
                {
                    string[] hosts = this.ConfigForm.tbBindHostname.Text.Split(new char[] { ';', ',', ' '},
                                                                                StringSplitOptions.RemoveEmptyEntries);
                    hostnames.AddRange(hosts);
                }


                string ipaddr = null;

                // look in any extensions for useful bits to extract
                try
                {
                    // Each extension is decoded to multiline text with AsnEncodedData.Format(true)
                    // and split on '\n'. Every non-blank line is listed, and matching lines also
                    // feed host names or the IP address.
                    var extenum = loadedCert.Extensions.GetEnumerator();
                    while (extenum.MoveNext())
                        {
                        X509Extension ext = extenum.Current;

                        AsnEncodedData asndata = new AsnEncodedData(ext.Oid, ext.RawData);
                        string[] strdata = asndata.Format(true).Split(new char[] { '\n' });

                        foreach (var data in strdata)
                        {
                            if (!String.IsNullOrWhiteSpace(data))
                            {
                                this.ConfigForm.lbHTTPSCertInfo.Items.Add("  " + ext.Oid.FriendlyName + ": " + data);

                                try
                                {
                                    if (data.StartsWith("DNS Name=", StringComparison.OrdinalIgnoreCase) &&
                                        data.Contains("*"))
                                    {
                                        // Only wildcard DNS names are added. Substring(9) removes
                                        // the 9-character "DNS Name=" prefix, so "DNS Name=*.x"
                                        // adds "*.x".
                                        hostnames.Add(data.Substring(9));
                                    }
                                    else if (data.StartsWith("IP Address=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Substring(11) removes the 11-character "IP Address="
                                        // prefix. When several lines match, the last one wins.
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
                    // Distinct here is case-sensitive, so names differing only in case both stay;
                    // GetHostNames lowercases them later.
                    this.ConfigForm.tbBindHostname.Text = String.Join(";", hostnames.Distinct());
                }
                // An extension IP is selected only if it exactly equals an existing item's text;
                // otherwise the current selection is kept.
                if (!String.IsNullOrWhiteSpace(ipaddr) && this.ConfigForm.cbBindIPAddr.Items.Count > 0)
                {
                    for (int idx = 0; idx < this.ConfigForm.cbBindIPAddr.Items.Count; idx++)
                    {
                        if ((this.ConfigForm.cbBindIPAddr.Items[idx] as string) == ipaddr)
                        {
                            this.ConfigForm.cbBindIPAddr.SelectedIndex = idx;
                            break;
                        }
                    }
                }

                // Reached only after a successful load with a private key, which makes binding
                // possible.
                this.ConfigForm.tbBindHostname.Enabled = true;
                this.ConfigForm.cbBindIPAddr.Enabled = true;
                this.ConfigForm.tbBindToPort.Enabled = true;
                this.ConfigForm.btnBindCert.Enabled = true;

            }
            catch (Exception ex)
            {
                // For this particular HResult the code treats the failure as password-related.
                // With no password it asks through frmCertPassword and, on OK, stores the answer
                // and reruns this handler, which may prompt again. Cancel ends silently. With a
                // password it reports that the password is wrong.
                if (ex.HResult == -2147024810)
                {
                    if (password == null)
                    {
                        using (frmCertPassword pass = new frmCertPassword())
                        {
                            if (pass.ShowDialog(this.ConfigForm) == DialogResult.OK)
                            {
                                this.ConfigForm.tbHTTPSCertPassword.Text = pass.Password;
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

        /// <summary>
        /// Validates the loaded certificate, port and targets, and imports the certificate into the
        /// chosen store. It then binds every host and the IP separately, gathers a result line for
        /// each, refreshes the tab and reports the outcome. An import failure stops it before any
        /// binding is made.
        /// </summary>
        private void BtnBindCert_Click(object sender, EventArgs e)
        {

            if (this.loadedCert == null)
            {
                MessageBox.Show("No certificate file loaded.", "Error",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // check one of the listening options
            string hostname = this.ConfigForm.tbBindHostname.Text;
            if (!string.IsNullOrWhiteSpace(hostname))
                hostname = hostname.SanitizeString(FilterFlags.AllowedChars);

            string ipaddr = this.ConfigForm.cbBindIPAddr.SelectedItem as string;

            // TryParse plus the range check rejects text, "0" and anything above 65535.
            int port = 443;
            if (!Int32.TryParse(this.ConfigForm.tbBindToPort.Text, out port) ||
                port < 1 || port > 65535)
            {
                MessageBox.Show("Invalid port specified. Please enter a number between 1 and 65535 (default 443).", "Invalid Port",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The sentinel means "no IP binding", so only host names are bound.
            if (ipaddr == IP_ADDR_DISABLED_VALUE)
            {
                ipaddr = null;
            }


            // At least one target is required; otherwise nothing would be bound.
            if (String.IsNullOrWhiteSpace(hostname) && String.IsNullOrWhiteSpace(ipaddr))
            {
                MessageBox.Show("You must specify either or both of a DNS hostname for the OVERLAPS server or its IP address.",
                                "Insufficient Information",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.ShowPleaseWait("Installing certificate...");

            try
            {

                CertificateStore store = new CertificateStore();

                // add it to the specified root store
                bool isRootCert = (this.ConfigForm.cbHTTPSCertType.SelectedIndex != 0);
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



                // passed stays true only if every attempted binding succeeds; somepassed is set by
                // the first success. Together they pick one of three messages: all succeeded, some
                // succeeded, or none did.
                bool passed = true;
                bool somepassed = false;
                List<string> results = new List<string>();

                // bind to all hostnames
                if (!String.IsNullOrWhiteSpace(hostname))
                {
                    // Each host is bound on its own, so one failure does not stop the rest.
                    // Wildcard hosts are bound but not appended to the stored host address list.
                    foreach (string host in hostname.Split(new char[] { ';', ',', ' '}, StringSplitOptions.RemoveEmptyEntries))
                    {

                        try
                        {
                            zentenix.system.Network.HttpApi.ServerNameIndication.BindCertificate(
                                host, port, loadedCert.Thumbprint, isRootCert ? StoreName.Root : StoreName.My,
                                "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);
                            results.Add(String.Format("{0}:{1} - Succeeded", host, port));
                            somepassed = true;

                            // add to web host hostname list
                            if (!host.Contains("*"))
                            {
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
                        // The IP gets its own binding and is appended to the stored host address
                        // list like a host name.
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

                // Refreshing before the message makes the status label and buttons show the new
                // bindings while the user reads the result.
                this.Refresh();


                if (passed)
                {
                    MessageBox.Show("Certificate successfully bound.", "Success",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else if (somepassed)
                {
                    // After a partial failure the user may remove everything through the unbind
                    // handler, which reads the host, IP and port fields as they stand after
                    // Refresh. String.Join puts the first result right after the message's own
                    // line break and indents the rest.
                    if (MessageBox.Show("Some certificate bindings could not be created, see the results below for details. Would you like to remove all bindings?\r\n" +
                                    String.Join("\r\n  ", results), "Failed",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                    {
                        this.BtnUnbindCert_Click(null, null);
                    }
                }
                else
                {
                    // Nothing was bound, though the certificate stays in the store it was imported
                    // into.
                    MessageBox.Show("The certificate bindings could not be created, see the results below for details.\r\n" +
                                    String.Join("\r\n  ", results), "Failed",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

            }
            finally
            {
                this.HidePleaseWait();
            }



        }

        /// <summary>
        /// Needs no loaded certificate and leaves the certificate in its store. For every host and
        /// for the IP it queries first and deletes only an existing binding, so a target with no
        /// binding is skipped quietly and does not count as an error. Each failure shows its own
        /// message box and sets hasError, and the remaining targets are still processed.
        /// </summary>
        private void BtnUnbindCert_Click(object sender, EventArgs e)
        {

            // check one of the listening options
            string hostname = this.ConfigForm.tbBindHostname.Text;
            if (!String.IsNullOrWhiteSpace(hostname))
                hostname = hostname.SanitizeString(FilterFlags.AllowedChars);

            string ipaddr = this.ConfigForm.cbBindIPAddr.SelectedItem as string;

            int port = 443;
            // Same port rule as binding, so the removal uses the same port the binding was made
            // on.
            if (!Int32.TryParse(this.ConfigForm.tbBindToPort.Text, out port) ||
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


            if (String.IsNullOrWhiteSpace(hostname) && String.IsNullOrWhiteSpace(ipaddr))
            {
                MessageBox.Show("You must specify either or both of a DNS hostname for the OVERLAPS server or its IP address.",
                                "Insufficient Information",
                                MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }


            this.ShowPleaseWait("Uninstalling certificate...");

            try
            {
                bool hasError = false;

                if (!string.IsNullOrWhiteSpace(hostname))
                {
                    foreach (var host in hostname.Split(new char[] { ';', ',', ' ' },
                                                        StringSplitOptions.RemoveEmptyEntries))
                    {
                        try
                        {
                            var binding = zentenix.system.Network.HttpApi.ServerNameIndication.QueryCertificateBinding(host,
                                                                                                                            port);
                            if (binding != null)
                            {

                                zentenix.system.Network.HttpApi.ServerNameIndication.DeleteCertificateBinding(host,
                                                                                                                    port);

                                Log.Write("Unbound certificate from {0}:{1}.", LogCat.Inform, host, port);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteException("Failed to unbind certificate from {0}:{1}.", ex, host, port);
                            MessageBox.Show(String.Format("Failed to unbind HTTPS from {0}:{1} - [{2}] {3}", host, port, ex.HResult, ex.Message), "Error",
                                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                            hasError = true;
                        }

                    }
                }

                if (!string.IsNullOrWhiteSpace(ipaddr))
                {
                    try
                    {
                        var binding = zentenix.system.Network.HttpApi.IPAddressBinding.QueryCertificateBinding(ipaddr,
                                                                                                                        port);
                        if (binding != null)
                        {

                            zentenix.system.Network.HttpApi.IPAddressBinding.DeleteCertificateBinding(ipaddr,
                                                                                                                port);

                            Log.Write("Unbound certificate from {0}:{1}.", LogCat.Inform, ipaddr, port);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Failed to unbind certificate from {0}:{1}.", ex, ipaddr, port);
                        MessageBox.Show(String.Format("Failed to unbind HTTPS from {0}:{1} - [{2}] {3}", ipaddr, port, ex.HResult, ex.Message), "Error",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                        hasError = true;
                    }

                }

                // The success message appears only if no deletion threw; a skipped target does not
                // block it.
                this.Refresh();
                if (!hasError)
                {
                    MessageBox.Show("Certificate successfully unbound.", "Success",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                }

            }
            finally
            {
                this.HidePleaseWait();
            }
        }

        /// <summary>
        /// Changes the configuration first and offers a restart. Refresh runs only when the user
        /// agrees, so answering No leaves the buttons and label as they were until the next
        /// refresh.
        /// </summary>
        private void BtnEnableHTTPS_Click(object sender, EventArgs e)
        {
            ServiceUtil.EnableHTTPS();

            if (MessageBox.Show("HTTPS has been enabled in the OVERLAPS configuration file. This requires a service restart to take effect, would you like to do this now?",
                                "Restart Service?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                this.ShowPleaseWait("Restarting OVERLAPS Service...");
                ServiceUtil.RestartService();
                this.HidePleaseWait();
                this.Refresh();
            }
        }

        /// <summary>
        /// Mirror of the enable handler: it changes the configuration, offers a restart, and
        /// refreshes only after the restart.
        /// </summary>
        private void BtnDisableHTTPS_Click(object sender, EventArgs e)
        {
            ServiceUtil.DisableHTTPS();

            if (MessageBox.Show("HTTPS has been disabled in the OVERLAPS configuration file. This requires a service restart to take effect, would you like to do this now?",
                                "Restart Service?", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                this.ShowPleaseWait("Restarting OVERLAPS Service...");
                ServiceUtil.RestartService();
                this.HidePleaseWait();
                this.Refresh();
            }

        }



    }
}
