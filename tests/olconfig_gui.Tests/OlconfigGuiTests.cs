/*
 * Drives the configuration window end to end on an X display. xUnit creates GuiFixture once for
 * the class: it finds the tree holding stubs/bin, starts Xvfb when DISPLAY is unset, puts
 * stubs/bin first on PATH, sets the directory account variables and then calls
 * ServiceUtil.Initialise. Each test gets a fresh frmOLConfig, which is shown in the constructor
 * and disposed afterwards. A test switches tabs with Show and clicks buttons with PerformClick.
 * Modal dialogs block a click until they close, so Answer runs a WinForms timer that answers
 * message boxes and fills dialogs from inside their own message loop. Tests record host.config,
 * settings rows, certificates or service state first and restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using olconfig_gui.Modals;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common.Settings;
using zentenix.lapsui.service.Utilities;
using zentenix.system.Network.HttpApi;

namespace olconfig_gui.Tests
{
    /// <summary>
    /// The X display (DISPLAY when set, otherwise an Xvfb of its own), the stand-ins of stubs/bin on
    /// PATH, a test-domain account, and the database and configuration set up as Main does.
    /// </summary>
    public class GuiFixture : IDisposable
    {
        /// <summary>
        /// Worked out once, when the class is first used, and shared by every test and by the PATH
        /// set below.
        /// </summary>
        public static readonly string Root = FindRoot();
        private readonly Process xvfb;

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        public GuiFixture()
        {
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                // Xvfb picks a free display and writes its number once it accepts connections.
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24") { UseShellExecute = false, RedirectStandardOutput = true });
                // ReadLine blocks until Xvfb prints its display number, so DISPLAY is set only
                // once the server accepts connections; a printed 99 becomes ":99".
                Environment.SetEnvironmentVariable("DISPLAY", ":" + xvfb.StandardOutput.ReadLine());
            }
            // With stubs/bin prepended, a program started by name resolves to the script there
            // before any copy later on PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
            // Asks Mono to map Windows-style paths, with backslashes and differing case, onto the
            // file system.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
            // The account the window "runs as" in the test domain (stubs/directoryservices binds with it).
            Environment.SetEnvironmentVariable("LDAP_USER", "adminuser@test.lan");
            Environment.SetEnvironmentVariable("LDAP_PASSWORD", "Admin#User2024");
            // Called last, once PATH, DISPLAY and the account variables are in place.
            ServiceUtil.Initialise();
        }

        public void Dispose()
        {
            // Only an Xvfb that this fixture started is stopped; a DISPLAY that was already set is
            // left alone.
            if (xvfb != null && !xvfb.HasExited) xvfb.Kill();
        }
    }

    /// <summary>
    /// Opens frmOLConfig as Main does, on the shared database and the test domain (stubs/ad/testdomain.sh),
    /// and works each tab through its controls. Dialogs and message boxes are answered from a timer
    /// while they are open. Each test puts back what it changed.
    /// </summary>
    public class OlconfigGuiTests : IClassFixture<GuiFixture>, IDisposable
    {
        /// <summary>
        /// The SQLite file that Sql opens directly for cleanup, bypassing the window.
        /// </summary>
        private static readonly string Database = "/usr/share/Fabrikam Works/OVERLAPS/overlaps.sqlite";
        private readonly frmOLConfig form;

        public OlconfigGuiTests()
        {
            // A new window for each test, shown so that its controls get handles and its load-time
            // code has run before any assertion reads them.
            form = new frmOLConfig();
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
        }

        /// <summary>
        /// Runs act; while it runs, each message box that opens is recorded as "caption: text" and
        /// answered, each other dialog is handed once to fill. Whatever is still open after a minute
        /// is cancelled, so a dialog left open fails the test instead of hanging it.
        /// </summary>
        private static List<string> Answer(DialogResult answer, Action act, Action<Form> fill = null)
        {
            var seen = new List<string>();
            var filled = new HashSet<Form>();
            var deadline = DateTime.Now.AddMinutes(1);
            // A WinForms timer ticks on the UI thread, and the nested message loop of a modal
            // dialog still pumps its messages. The handler therefore runs while act is blocked
            // inside ShowDialog or MessageBox.Show.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                // ToList copies the open modal forms first, because answering one closes it and
                // changes Application.OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    // Past the deadline every modal form is cancelled and recorded with a
                    // "(cancelled)" prefix, so the assertions on seen fail rather than the run
                    // hanging.
                    if (DateTime.Now > deadline)
                    {
                        seen.Add("(cancelled) " + f.Text);
                        f.DialogResult = DialogResult.Cancel;
                    }
                    else if (f.GetType().Name == "MessageBoxForm")
                    {
                        // Reads the message text from a private field by reflection. If the field
                        // is absent, the entry ends after the caption, e.g. "Error: ".
                        var text = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f);
                        seen.Add(f.Text + ": " + text);
                        // Setting DialogResult on a modal form closes it, and the waiting Show
                        // call returns that result.
                        f.DialogResult = answer;
                    }
                    else if (filled.Add(f))
                    {
                        // HashSet.Add returns false for a form already seen, so fill runs once per
                        // dialog even though the dialog stays open across many ticks.
                        fill?.Invoke(f);
                    }
                }
            };
            timer.Start();
            // The finally block stops the timer even when act throws, so no stale timer keeps
            // answering dialogs in a later test.
            try { act(); }
            finally { timer.Stop(); timer.Dispose(); }
            return seen;
        }

        private static void Show(frmOLConfig form, TabPage tab)
        {
            form.tcConfig.SelectedTab = tab;
            // Pumps pending messages so that whatever the tab change triggers has run before the
            // test reads that tab's controls.
            Application.DoEvents();
        }

        private static void Select(DataGridView grid, Func<DataGridViewRow, bool> which)
        {
            grid.ClearSelection();
            // First throws when no row matches, which fails the test at once.
            var row = grid.Rows.Cast<DataGridViewRow>().First(which);
            // DataGridView refuses an invisible cell as CurrentCell, so the first visible one is
            // taken. The row is then marked selected for buttons that act on the selection.
            grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
            row.Selected = true;
        }

        private static void Sql(string sql, string value)
        {
            // Uses a connection of its own on each call, opened and closed around a single
            // statement.
            using (var c = new SQLiteConnection("Data Source=" + Database + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    // The value is bound as $v, so the statement text must refer to the value by
                    // that name.
                    cmd.Parameters.AddWithValue("$v", value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// The name Mono's machine store gives the private key of the certificate in a test PFX.
        /// </summary>
        /// <summary>Removes a test certificate from the machine's Personal store, and its key from where Mono keeps it.</summary>
        private static void RemoveFromMachineStore(string thumbprint, string pfx)
        {
            // Every certificate with the given thumbprint is removed from the LocalMachine
            // Personal store; when none matches, the loop does nothing.
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)) store.Remove(c);
            }
            // The container name is recomputed from the PFX itself, so the file must still exist
            // when this runs; callers delete their temporary directory afterwards.
            string name = Mono.Security.Cryptography.CryptoConvert.ToHex(new Mono.Security.X509.X509Certificate(new X509Certificate2(pfx, "Pfx#Pass1").RawData).Hash);
            var container = new System.Security.Cryptography.CspParameters { KeyContainerName = name, Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore };
            // Opening the container and setting PersistKeyInCsp to false makes disposal delete the
            // stored key.
            using (var key = new System.Security.Cryptography.RSACryptoServiceProvider(container)) key.PersistKeyInCsp = false;
        }

        /// <summary>
        /// Evaluated on each use, so it follows the configuration directory as it stands at that
        /// moment.
        /// </summary>
        private static string HostConfig => Path.Combine(Common.GetConfigurationDirectory(), "host.config");

        [Fact]
        public void ActiveDirectory_ShowsAndStoresThePorts()
        {
            // The control must start on the stored port. Changing its value writes straight
            // through to the configuration, as the next assertion checks without any save step.
            int port = zentenix.lapsui.configuration.ActiveDirectory.LDAPPort;
            Assert.Equal(port, (int)form.numPortLDAP.Value);
            try
            {
                form.numPortLDAP.Value = port + 1;
                Assert.Equal(port + 1, zentenix.lapsui.configuration.ActiveDirectory.LDAPPort);
            }
            finally
            {
                // Puts the original port back even when an assertion fails.
                zentenix.lapsui.configuration.ActiveDirectory.LDAPPort = port;
            }
        }

        [Fact]
        public void Host_AddsAndDeletesAnAddress_AndRefusesAnEmptyOne()
        {
            // A null snapshot means the file did not exist, so finally deletes the file rather
            // than writing it back.
            string hostList = File.Exists(HostConfig) ? File.ReadAllText(HostConfig) : null;
            try
            {
                Show(form, form.tpHost);
                // The first OK, with an empty box, must raise exactly one message box; the second
                // OK, with an address filled in, closes the dialog.
                var seen = Answer(DialogResult.OK, () => form.btnHostAddAddress.PerformClick(), f =>
                {
                    var dialog = (frmNewHostAddress)f;
                    // BeginInvoke queues the clicks until after the timer's tick has returned. A
                    // later tick can then answer the message box that the empty first click opens.
                    dialog.BeginInvoke((Action)(() =>
                    {
                        dialog.btnOK.PerformClick();
                        dialog.tbHostAddress.Text = "gui.test.lan";
                        dialog.btnOK.PerformClick();
                    }));
                });
                Assert.Equal(new[] { "Invalid Address: You must enter a host address." }, seen);
                // The new address must be in the stored list with a true flag, and it must also
                // appear in the grid.
                Assert.True(WebHost.ReadHostAddressListIncludingDisabled()["gui.test.lan"]);
                Assert.Contains(form.dgvHostAddresses.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["colURI"].Value == "gui.test.lan");

                Select(form.dgvHostAddresses, r => (string)r.Cells["colURI"].Value == "gui.test.lan");
                // Delete acts on the row chosen by Select. It must remove the address without any
                // prompt, since no Answer wraps this click and a message box would block here.
                form.btnHostDelete.PerformClick();
                Assert.False(WebHost.ReadHostAddressListIncludingDisabled().ContainsKey("gui.test.lan"));
                Assert.DoesNotContain(form.dgvHostAddresses.Rows.Cast<DataGridViewRow>(), r => (string)r.Cells["colURI"].Value == "gui.test.lan");
            }
            finally
            {
                if (hostList == null) File.Delete(HostConfig); else File.WriteAllText(HostConfig, hostList);
            }
        }

        [Fact]
        public void Https_BindsACertificateFileThroughTheDialog_ListsAndDeletesTheBinding()
        {
            // A fixed port; the finally block removes any binding left on it.
            const int port = 18544;
            string dir = Path.Combine(Path.GetTempPath(), "olconfig_gui.tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pfx = Path.Combine(dir, "t.pfx");
            // Creates an unencrypted key and a self-signed certificate valid for two days, then
            // packs both into a PFX.
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=gui.test.lan -keyout " + dir + "/k.pem -out " + dir + "/c.pem") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            // Keeps the PKCS#12 file on the older 3DES and SHA-1 schemes instead of OpenSSL's own
            // defaults.
            Process.Start(new ProcessStartInfo("openssl", "pkcs12 -export -in " + dir + "/c.pem -inkey " + dir + "/k.pem -out " + pfx + " -passout pass:Pfx#Pass1 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1") { UseShellExecute = false }).WaitForExit();
            // Read before the try block, so finally always knows which certificate to remove.
            string thumbprint = new X509Certificate2(pfx, "Pfx#Pass1").Thumbprint;
            string hostList = File.Exists(HostConfig) ? File.ReadAllText(HostConfig) : null;
            try
            {
                Show(form, form.tpHTTPS);
                var seen = Answer(DialogResult.OK, () => form.btnHTTPSNewBinding.PerformClick(), f =>
                {
                    var dialog = (frmAddCertBinding)f;
                    dialog.BeginInvoke((Action)(() =>
                    {
                        dialog.tbHTTPSCertFile.Text = pfx;
                        dialog.tbHTTPSCertPassword.Text = "Pfx#Pass1";
                        // Loads the file before the binding fields are filled; the IP address list
                        // takes its first entry.
                        dialog.btnHTTPSCertLoad.PerformClick();
                        dialog.tbBindHostname.Text = "gui.test.lan";
                        dialog.cbBindIPAddr.SelectedIndex = 0;
                        dialog.tbBindToPort.Text = port.ToString();
                        dialog.btnBindCert.PerformClick();
                    }));
                });
                Assert.Equal(new[] { "Success: Certificate successfully bound." }, seen);
                // The bound hash must equal the thumbprint, compared ignoring case.
                Assert.Equal(thumbprint, ServerNameIndication.QueryCertificateBinding("gui.test.lan", port).Hash, true);
                var row = form.dgvHTTPBindings.Rows.Cast<DataGridViewRow>().Single(r => (int)r.Cells["colPort"].Value == port);
                Assert.Equal("Host", row.Cells["colType"].Value);

                Select(form.dgvHTTPBindings, r => (int)r.Cells["colPort"].Value == port);
                // Deletion asks for confirmation first, which is answered Yes; Last takes the
                // success message that follows that prompt.
                seen = Answer(DialogResult.Yes, () => form.btnHTTPSDeleteBinding.PerformClick());
                Assert.Equal("Success: The selected bindings have been deleted.", seen.Last());
                Assert.Null(ServerNameIndication.QueryCertificateBinding("gui.test.lan", port));
                Assert.DoesNotContain(form.dgvHTTPBindings.Rows.Cast<DataGridViewRow>(), r => (int)r.Cells["colPort"].Value == port);
            }
            finally
            {
                // The order matters here. RemoveFromMachineStore reloads the PFX, so the temporary
                // directory is deleted last.
                if (hostList == null) File.Delete(HostConfig); else File.WriteAllText(HostConfig, hostList);
                // Any Win32Exception from removing the binding is ignored, so cleanup still goes
                // on to the certificate and the directory.
                try { ServerNameIndication.DeleteCertificateBinding("gui.test.lan", port); } catch (System.ComponentModel.Win32Exception) { }
                RemoveFromMachineStore(thumbprint, pfx);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Kerberos_ShowsEnablesAndDisablesHttpSpnOfAnAccount()
        {
            // Hostname and account are filled before the tab is shown, so the status read when the
            // tab appears refers to them.
            form.tbKerberosHostname.Text = "gui.test.lan";
            form.tbKerberosAccount.Text = "plainuser@test.lan";
            Show(form, form.tpKerberos);
            Assert.Equal("Kerberos for HTTP is DISABLED.", form.tbKerberosStatusHTTP.Text);
            try
            {
                form.btnEnableKerberosHTTP.PerformClick();
                Assert.Equal("Kerberos for HTTP is ENABLED.", form.tbKerberosStatusHTTP.Text);
            }
            finally
            {
                // Unregisters directly in finally, so a failed enable or assertion still leaves
                // the account without the HTTP SPN.
                new zentenix.system.Network.ServicePrincipalName().UnregisterKerberosOverHTTP("gui.test.lan", "plainuser@test.lan");
            }
            // Refresh rereads the state, which must now show the SPN gone again.
            form.btnKerberosRefresh.PerformClick();
            Assert.Equal("Kerberos for HTTP is DISABLED.", form.tbKerberosStatusHTTP.Text);
        }

        [Fact]
        public void Saml_OffersEnablingOnlyWithAStoredSigningCertificate()
        {
            Show(form, form.tpSAML);
            Assert.StartsWith("https://", form.lnkSAMLDocs.Text);
            // The enable button's state must mirror whether signing certificate info is stored.
            Assert.Equal(SAML.ServerSigningCertificateInfo != null, form.rbSAMLEnabled.Enabled);
        }

        [Fact]
        public void Saml_ChoosesAPastedCertificateInTheList_AndSwitchesSamlOnWithIt()
        {
            string dir = Path.Combine(Path.GetTempPath(), "olconfig_gui.tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pfx = Path.Combine(dir, "t.pfx");
            Process.Start(new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=saml.test.lan -keyout " + dir + "/k.pem -out " + dir + "/c.pem") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
            Process.Start(new ProcessStartInfo("openssl", "pkcs12 -export -in " + dir + "/c.pem -inkey " + dir + "/k.pem -out " + pfx + " -passout pass:Pfx#Pass1 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1") { UseShellExecute = false }).WaitForExit();
            string thumbprint = new X509Certificate2(pfx, "Pfx#Pass1").Thumbprint;
            // Both values are recorded before pasting and restored in finally.
            var saved = SAML.ServerSigningCertificateInfo;
            var mode = SAML.OperatingMode;
            try
            {
                Show(form, form.tpSAML);
                // The clipboard holds the PFX bytes as base64. Paste reads them and opens the
                // password dialog, which is filled and confirmed.
                Clipboard.SetText(Convert.ToBase64String(File.ReadAllBytes(pfx)));
                var seen = Answer(DialogResult.OK, () => form.btnSAMLCertPaste.PerformClick(), f =>
                {
                    var dialog = (frmCertPassword)f;
                    dialog.BeginInvoke((Action)(() => { dialog.tbPassword.Text = "Pfx#Pass1"; dialog.btnOK.PerformClick(); }));
                });
                // A successful paste must show no message box at all.
                Assert.Empty(seen);
                Assert.Equal(thumbprint, SAML.ServerSigningCertificateInfo.CertificateIdentifier);
                // The list entry reads as the certificate's subject name followed by the
                // thumbprint in parentheses.
                Assert.Equal("saml.test.lan (" + thumbprint + ")", form.cbSAMLSelectCert.SelectedItem);
                Assert.True(form.rbSAMLEnabled.Enabled);
                form.rbSAMLEnabled.PerformClick();
                Assert.Equal(SAML.SAMLOperatingMode.Optional, SAML.OperatingMode);
            }
            finally
            {
                // The mode is restored before the certificate info.
                SAML.OperatingMode = mode;
                SAML.ServerSigningCertificateInfo = saved;
                RemoveFromMachineStore(thumbprint, pfx);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Settings_StoresEditedValues_AndRefusesANonNumberForANumber()
        {
            const string category = "OlconfigGuiTests";
            // Seeds a text setting and a number setting in a category of its own, so the grid has
            // known rows to edit.
            SystemSettings.SetValue(category, "Text", "before");
            SystemSettings.SetValue(category, "Number", 5L);
            try
            {
                Show(form, form.tpSettings);
                // Edits one value cell the way a user would and commits it.
                void Edit(string key, string text)
                {
                    var grid = form.dgvSettings;
                    // Single throws if the category and key pair is missing or shown twice.
                    grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["colCategory"].Value == category && (string)r.Cells["colKey"].Value == key).Cells["colValue"];
                    // BeginEdit(true) opens the editor with its text selected. EditingControl then
                    // exists, and EndEdit commits, which runs the grid's validation and storage.
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = text;
                    grid.EndEdit();
                }

                Edit("Text", "after");
                Assert.Equal("after", SystemSettings.GetString(category, "Text"));
                Edit("Number", "7");
                Assert.Equal(7L, SystemSettings.GetInt64(category, "Number"));

                // A non-integer for the number row must raise one error and leave the stored value
                // at 7.
                var seen = Answer(DialogResult.OK, () => Edit("Number", "five"));
                Assert.Equal(new[] { "Error: The value for this field must be an integer." }, seen);
                Assert.Equal(7L, SystemSettings.GetInt64(category, "Number"));
            }
            finally
            {
                // Deletes every row of the category, including any that the window itself added.
                Sql("DELETE FROM SystemSettings WHERE Category = $v", category);
            }
        }

        [Fact]
        public void Tools_StartsAndStopsTheServiceUnderMonoService()
        {
            Show(form, form.tpTools);
            // The service must be stopped when the test begins.
            Assert.Equal("OVERLAPS service is NOT RUNNING.", form.tbServiceStatus.Text);
            try
            {
                form.btnServiceStart.PerformClick();
                Assert.Equal("OVERLAPS service is running.", form.tbServiceStatus.Text);
                Assert.True(form.btnServiceStop.Enabled);
            }
            finally
            {
                // Stops the service in finally, so it is not left running when an assertion fails.
                form.btnServiceStop.PerformClick();
            }
            Assert.Equal("OVERLAPS service is NOT RUNNING.", form.tbServiceStatus.Text);
            Assert.True(form.btnServiceStart.Enabled);
        }

        [Fact]
        public void UsersAndGroups_AddsAndRemovesADomainUser_AndRefusesAnEmptyName()
        {
            Show(form, form.tpUsersAndGroups);
            // Matches the row whose first cell ends in "/plainuser".
            Func<DataGridViewRow, bool> plainuser = r => ((string)r.Cells[0].Value).EndsWith("/plainuser");

            form.btnAddUser.PerformClick();
            form.tbUserDomain.Text = "test.lan";
            // A single space counts as empty, so saving must be refused with exactly one message
            // box.
            form.tbUsername.Text = " ";
            var seen = Answer(DialogResult.OK, () => form.btnUserSave.PerformClick());
            Assert.Equal(new[] { "Invalid Username: You must enter a valid username." }, seen);

            form.tbUsername.Text = "plainuser";
            // Saving the real name must open no message box.
            Assert.Empty(Answer(DialogResult.OK, () => form.btnUserSave.PerformClick()));
            try
            {
                Assert.Contains(form.dgvUsersAndGroups.Rows.Cast<DataGridViewRow>(), r => plainuser(r));
            }
            finally
            {
                Select(form.dgvUsersAndGroups, plainuser);
                // Removal asks for confirmation, which is answered Yes. It runs in finally, so the
                // user is removed even when the grid check fails.
                Answer(DialogResult.Yes, () => form.btnRemoveUser.PerformClick());
            }
            Assert.DoesNotContain(form.dgvUsersAndGroups.Rows.Cast<DataGridViewRow>(), r => plainuser(r));
            // Checks the stored users as well as the grid.
            Assert.DoesNotContain(new UserManagement().GetUsers(), u => u.EndsWith("plainuser"));
        }
    }
}
