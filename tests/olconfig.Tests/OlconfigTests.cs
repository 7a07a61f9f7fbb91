/*
 * Drives the olconfig tool one module at a time (user, selfservice, https, security, licence) and
 * checks its exit codes and output, and what it changes in the SQLite database, the directory and
 * the certificate bindings. Run starts it under mono with stubs/bin first on PATH and the bind
 * account in the environment, and joins stdout and stderr into one string; Ok also requires exit
 * code 0. Each test undoes its changes in finally blocks. Helpers read the database directly,
 * write temp files and fetch objectGUIDs with ldbsearch.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;
using zentenix.system.Network.HttpApi;

namespace olconfig.Tests
{
    /// <summary>
    /// Runs olconfig.exe as the program runs, on the shared database and the test domain
    /// (stubs/ad/testdomain.sh), with the stand-ins of stubs/bin on PATH. Each module's test leaves the
    /// database and the domain as it found them.
    /// </summary>
    [Collection("olconfig")]
    public class OlconfigTests
    {
        private const string Computer = "CN=WS-FIN01,OU=Finance,OU=Workstations,DC=test,DC=lan";
        /// <summary>
        /// Found once per test run by climbing up from the folder of the test binaries.
        /// </summary>
        private static readonly string Root = FindRoot();
        /// <summary>
        /// The database olconfig works on; Scalar opens it directly to check what the tool wrote.
        /// </summary>
        private static readonly string Database = "/usr/share/Fabrikam Works/OVERLAPS/overlaps.sqlite";

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs", "bin"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>Runs olconfig.exe under mono; returns its exit code and console output.</summary>
        private static (int code, string output) Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "olconfig.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "'" + a + "'")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
            };
            // stubs/bin comes first, so its programs are found before any program of the same name
            // elsewhere on PATH.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            // Turns on mono's path mapping, which resolves paths case-insensitively and accepts
            // backslash separators.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The account the tool runs as (stubs/directoryservices binds as it).
            psi.EnvironmentVariables["LDAP_USER"] = "Administrator@test.lan";
            psi.EnvironmentVariables["LDAP_PASSWORD"] = "Test#Admin2024";
            using (var p = Process.Start(psi))
            {
                // Stderr is drained asynchronously while stdout is read synchronously; reading one
                // pipe after the other could block if the child fills the unread pipe first.
                Task<string> error = p.StandardError.ReadToEndAsync();
                // Stderr text is appended after all of stdout, so lines from the two streams do
                // not appear in the order they were printed.
                string output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        /// <summary>Runs olconfig.exe and expects exit code 0.</summary>
        private static string Ok(params string[] args)
        {
            var run = Run(args);
            // On failure, the assertion message carries the exit code and the full output.
            Assert.True(run.code == 0, "exit " + run.code + ": " + run.output);
            return run.output;
        }

        /// <summary>
        /// Mono's TLS turns down a key whose stored CRT values or private exponent begin with a zero
        /// byte (about one key in sixty); such a key is made again. These are the ends of P, Q, DP, DQ,
        /// InverseQ and D in a 2048-bit PVK file.
        /// </summary>
        private static bool MonoTlsTakesKey(byte[] pvk) => new[] { 428, 556, 684, 812, 940, 1196 }.All(end => pvk[end - 1] != 0);

        private static string Tool(string file, string arguments)
        {
            // Only stdout is redirected; the tool's stderr goes to the test runner's own output.
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private static long Scalar(string sql, string value)
        {
            // A new connection for each query, so each check sees what olconfig has already
            // written.
            using (var c = new SQLiteConnection("Data Source=" + Database + ";Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    // Each SQL string passed here binds its single value as $v.
                    cmd.Parameters.AddWithValue("$v", value);
                    return Convert.ToInt64(cmd.ExecuteScalar());
                }
            }
        }

        private static string Temp(string name, string text)
        {
            // The given name becomes the file extension, so the tests get .txt and .csv files.
            string file = Path.Combine(Path.GetTempPath(), "olconfig.tests." + Guid.NewGuid().ToString("N") + "." + name);
            File.WriteAllText(file, text);
            return file;
        }

        /// <summary>The objectGUID of a test-domain object, in its string form.</summary>
        private static string Guid_(string dn)
        {
            // A base-scope search for exactly that object, asking only for objectGUID.
            string output = Tool("ldbsearch", "-H ldap://127.0.0.1 -U 'Administrator%Test#Admin2024' -b '" + dn + "' -s base objectGUID");
            // Takes the value after the 12-character "objectGUID: " prefix; First throws if the
            // output has no such line.
            return output.Split('\n').First(l => l.StartsWith("objectGUID: ")).Substring(12).Trim();
        }

        [Fact]
        public void User_AddsListsChangesAndRemovesADomainUser_AndRefusesAMissingName()
        {
            // Adds the domain user; the finally block removes it even if a check in between fails.
            Ok("user", "test.lan\\nesteduser", "/add");
            try
            {
                Assert.Contains("nesteduser", Run("user", "/list").output);
                Ok("user", "test.lan\\nesteduser", "/admin");
                // Admin rights appear as the [Edit Settings] tag on the user's line in the list.
                Assert.Contains(Run("user", "/list").output.Split('\n'), l => l.Contains("nesteduser") && l.Contains("[Edit Settings]"));
                Ok("user", "test.lan\\nesteduser", "/noadmin");
                Assert.DoesNotContain(Run("user", "/list").output.Split('\n'), l => l.Contains("nesteduser") && l.Contains("[Edit Settings]"));
                Ok("user", "test.lan\\nesteduser", "/disabletwofactor");
            }
            finally
            {
                Ok("user", "test.lan\\nesteduser", "/remove");
            }
            // Checked after finally, so it confirms that the /remove step worked.
            Assert.DoesNotContain("nesteduser", Run("user", "/list").output);

            // "user /add" takes "/add" as the name.
            var missing = Run("user", "/add");
            // 20 is the exit code this module gives for a bad name and, below, for a missing
            // import file.
            Assert.Equal(20, missing.code);
            Assert.Contains("Invalid username \"/add\"", missing.output);
        }

        [Fact]
        public void User_ImportsFromTextAndCsv_AndFailsOnAMissingFile()
        {
            // Only the text before the first space is expected to be read as the name; the blank
            // lines are skipped.
            string text = Temp("txt", "test.lan\\nesteduser   ignored after a space\n\n");
            string dn = "CN=nesteduser,CN=Users,DC=test,DC=lan";
            // One CSV line: the quoted user DN, its objectGUID looked up live, then 0.
            string csv = Temp("csv", "\"" + dn + "\"," + Guid_(dn) + ",0\n");
            try
            {
                Ok("user", "/import", text);
                Assert.Contains("nesteduser", Run("user", "/list").output);
                // The user is removed between the two imports, so the CSV import is seen adding it
                // again.
                Ok("user", "test.lan\\nesteduser", "/remove");

                Ok("user", "/importcsv", csv);
                Assert.Contains("nesteduser", Run("user", "/list").output);
            }
            finally
            {
                // Run rather than Ok: after a failure the user may already be gone, and the
                // cleanup must not throw.
                Run("user", "test.lan\\nesteduser", "/remove");
                File.Delete(text);
                File.Delete(csv);
            }

            // The text file was deleted in finally, so this imports a file that no longer exists.
            var missing = Run("user", "/import", text);
            Assert.Equal(20, missing.code);
            Assert.Contains("Invalid filename", missing.output);
        }

        [Fact]
        public void SelfService_LinksRemovesClearsAndImports_AndFailsWithoutAComputer()
        {
            // Options: 1 authorisation, 2 justification; Status bit 1 marks a removed link.
            const string links = "SELECT COUNT(*) FROM SelfService s JOIN User u ON u.UserID = s.UserID WHERE u.Username = $v AND (s.Status & 1) = 0";
            Ok("user", "test.lan\\nesteduser", "/add");
            // Fields: user DN, computer DN, the computer's objectGUID, then 0 and 1; the check
            // after the import expects Options 2.
            string csv = Temp("csv", "\"CN=nesteduser,CN=Users,DC=test,DC=lan\",\"" + Computer + "\",\"" + Guid_(Computer) + "\",0,1\n");
            try
            {
                // With /reqauth the link is expected to be stored with Options 1.
                Ok("selfservice", "/add", "/user", "test.lan\\nesteduser", "/computer", Computer, "/reqauth");
                Assert.Equal(1, Scalar(links + " AND s.Options = 1", "nesteduser"));
                Ok("selfservice", "/remove", "/user", "test.lan\\nesteduser", "/computer", Computer);
                Assert.Equal(0, Scalar(links, "nesteduser"));

                Ok("selfservice", "/importcsv", csv);
                Assert.Equal(1, Scalar(links + " AND s.Options = 2", "nesteduser"));
                Ok("selfservice", "/clear", "/user", "test.lan\\nesteduser");
                Assert.Equal(0, Scalar(links, "nesteduser"));

                var noComputer = Run("selfservice", "/add", "/user", "test.lan\\nesteduser");
                // 42 is also expected below for a computer missing from the directory and for a
                // computer given by name.
                Assert.Equal(42, noComputer.code);
                Assert.Contains("No computers specified.", noComputer.output);
                // A computer missing from the directory, or given by its name instead of its DN, throws.
                Assert.Equal(42, Run("selfservice", "/add", "/user", "test.lan\\nesteduser", "/computer", "CN=WS-NONE,OU=Finance,OU=Workstations,DC=test,DC=lan").code);
                Assert.Equal(42, Run("selfservice", "/remove", "/user", "test.lan\\nesteduser", "/computer", "WS-FIN01").code);
                // No action at all gives 40, the code that the licence test adds into its sum.
                Assert.Equal(40, Run("selfservice").code);
            }
            finally
            {
                // Run rather than Ok, so a failed removal does not hide the test's own error.
                Run("user", "test.lan\\nesteduser", "/remove");
                File.Delete(csv);
            }
        }

        [Fact]
        public void Https_BindsACertificateFileThatTheWebHostThenServes_UnbindsIt_AndRefusesAWrongPassword()
        {
            // A fixed port, which must be free on the loopback address for the test to pass.
            const int port = 18543;
            string dir = Path.Combine(Path.GetTempPath(), "olconfig.tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string pfx = Path.Combine(dir, "t.pfx");
            // The stand-in hands the key to Mono's HttpListener as a PVK file.
            do
            {
                // Each pass makes a fresh self-signed key and certificate; the loop repeats until
                // MonoTlsTakesKey accepts the PVK form of the key.
                Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=olconfig.test.lan -keyout " + dir + "/k.pem -out " + dir + "/c.pem");
                Tool("openssl", "rsa -in " + dir + "/k.pem -outform PVK -pvk-none -out " + dir + "/k.pvk");
            }
            while (!MonoTlsTakesKey(File.ReadAllBytes(dir + "/k.pvk")));
            // Packs the key and certificate into a password-protected PFX using SHA1 and 3DES, the
            // file that the https module binds.
            Tool("openssl", "pkcs12 -export -in " + dir + "/c.pem -inkey " + dir + "/k.pem -out " + pfx + " -passout pass:Pfx#Pass1 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1");
            // The thumbprint is used to check the binding and the served certificate, and to clean
            // up the store.
            string thumbprint = new X509Certificate2(pfx, "Pfx#Pass1").Thumbprint;
            // Binding enables HTTPS and lists the address in host.config: both are put back after.
            const string httpsEnabled = "SELECT COUNT(*) FROM SystemSettings WHERE Category = 'WebHost' AND Key = $v AND IValue = 1 AND BackupDate = -1";
            // HTTPSEnabled before the test, so finally disables HTTPS only if this test switched
            // it on.
            bool wasEnabled = Scalar(httpsEnabled, "HTTPSEnabled") == 1;
            string hostConfig = Path.Combine(Path.GetDirectoryName(Database), "host.config");
            // null records that host.config did not exist, so finally deletes the file instead of
            // restoring it.
            string hostList = File.Exists(hostConfig) ? File.ReadAllText(hostConfig) : null;
            try
            {
                var bound = Run("https", "/certfile", pfx, "/password", "Pfx#Pass1", "/ipaddress", "127.0.0.1", "/port", port.ToString(), "/store", "My");
                Assert.Equal(0, bound.code);
                Assert.Contains("SSL Certificate successfully bound.", bound.output);
                // Compared ignoring case, as thumbprint strings can differ in letter case.
                Assert.Equal(thumbprint, IPAddressBinding.QueryCertificateBinding("127.0.0.1", port).Hash, true);
                Assert.Equal(1, Scalar(httpsEnabled, "HTTPSEnabled"));

                // The web host (Mono's HttpListener) serves the bound certificate on that port.
                var listener = new HttpListener();
                listener.Prefixes.Add("https://127.0.0.1:" + port + "/");
                listener.Start();
                try
                {
                    // A pending accept lets the listener take the connection; the callback is null
                    // because only the handshake is checked.
                    listener.BeginGetContext(null, null);
                    // The validation callback accepts any certificate; the self-signed certificate
                    // is instead checked by its thumbprint.
                    using (var client = new TcpClient("127.0.0.1", port))
                    using (var ssl = new SslStream(client.GetStream(), false, (s, c, ch, e) => true))
                    {
                        ssl.AuthenticateAsClient("olconfig.test.lan");
                        Assert.Equal(thumbprint, new X509Certificate2(ssl.RemoteCertificate).Thumbprint, true);
                    }
                }
                finally
                {
                    listener.Close();
                }

                // Run between bind and unbind; only a zero exit code is checked.
                Ok("https", "/disableclientcertcheck");
                Ok("https", "/unbind", "/ipaddress", "127.0.0.1", "/port", port.ToString());
                Assert.Null(IPAddressBinding.QueryCertificateBinding("127.0.0.1", port));

                // Nothing left to unbind; a thumbprint not in the store; a wrong password.
                Assert.Equal(12, Run("https", "/unbind", "/ipaddress", "127.0.0.1", "/port", port.ToString()).code);
                Assert.Equal(11, Run("https", "/thumbprint", "00112233445566778899aabbccddeeff00112233", "/ipaddress", "127.0.0.1", "/port", port.ToString()).code);
                var wrong = Run("https", "/certfile", pfx, "/password", "wrong", "/ipaddress", "127.0.0.1", "/port", port.ToString());
                Assert.Equal(10, wrong.code);
                Assert.Null(IPAddressBinding.QueryCertificateBinding("127.0.0.1", port));
            }
            finally
            {
                if (!wasEnabled) Run("https", "/disable");
                if (hostList == null) File.Delete(hostConfig); else File.WriteAllText(hostConfig, hostList);
                // Deletes the binding again in case the test failed before unbinding; the
                // Win32Exception thrown when none exists is ignored.
                try { IPAddressBinding.DeleteCertificateBinding("127.0.0.1", port); } catch (System.ComponentModel.Win32Exception) { }
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // Removes any copy of the certificate from the machine My store.
                    foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)) store.Remove(c);
                }
                // The container name is the certificate hash from Mono's X509 class, in hex;
                // opening it with PersistKeyInCsp set to false drops the key from the machine key
                // store when it is disposed.
                var container = new System.Security.Cryptography.CspParameters { KeyContainerName = Mono.Security.Cryptography.CryptoConvert.ToHex(new Mono.Security.X509.X509Certificate(new X509Certificate2(pfx, "Pfx#Pass1").RawData).Hash), Flags = System.Security.Cryptography.CspProviderFlags.UseMachineKeyStore };
                using (var key = new System.Security.Cryptography.RSACryptoServiceProvider(container)) key.PersistKeyInCsp = false;
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Security_RegistersShowsAndRemovesKerberosSpns_AndFailsForAnUnknownAccount()
        {
            // Shared arguments: the host name for the SPNs and the account they are put on.
            string[] target = { "/url", "olconfig.test.lan", "/account", "plainuser@test.lan" };
            try
            {
                Ok(new[] { "security", "/enablekrb", "both" }.Concat(target).ToArray());
                string status = Run(new[] { "security", "/krbstatus" }.Concat(target).ToArray()).output;
                Assert.Contains("Kerberos over HTTP is:  ENABLED", status);
                Assert.Contains("Kerberos over HTTPS is: ENABLED", status);
                // setspn from stubs/bin lists the SPNs held by the account.
                Assert.Contains("HTTP/olconfig.test.lan", Tool(Path.Combine(Root, "stubs", "bin", "setspn.exe"), "-L plainuser"));

                // The same SPN on a second account.
                var duplicate = Run("security", "/enablekrb", "http", "/url", "olconfig.test.lan", "/account", "adminuser");
                // Registering an HTTP SPN that another account already holds gives exit code 30.
                Assert.Equal(30, duplicate.code);
                Assert.Contains("already exists", duplicate.output);
            }
            finally
            {
                // Ok inside finally: a failed disable fails the test instead of leaving SPNs
                // behind.
                Ok(new[] { "security", "/disablekrb", "both" }.Concat(target).ToArray());
            }
            // Checked after finally, so it sees the disabled state.
            Assert.Contains("Kerberos over HTTPS is: DISABLED", Run(new[] { "security", "/krbstatus" }.Concat(target).ToArray()).output);

            var unknown = Run("security", "/enablekrb", "http", "/url", "olconfig.test.lan", "/account", "nosuchaccount");
            // 30 is also the code for an account the directory does not have.
            Assert.Equal(30, unknown.code);
            Assert.Contains("could not be found", unknown.output);
        }

        [Fact]
        public void Licence_RefreshIsRefused_AndTheExitCodeSumsTheModules()
        {
            var refresh = Run("licence", "/refresh", "/crn", "CRN-1", "/key", "KEY-1", "/s");
            Assert.Contains("could not be refreshed", refresh.output);
            // Either code counts as a refusal; the sum check below adds whichever one came back to
            // 40, for example 51 + 40 = 91.
            Assert.True(refresh.code == 51 || refresh.code == 52, refresh.output);

            // licence (51 or 52) and selfservice without an action (40) in one run.
            Assert.Equal(refresh.code + 40, Run("licence", "/refresh", "/crn", "CRN-1", "/key", "KEY-1", "--silent", "selfservice").code);
        }
    }
}
