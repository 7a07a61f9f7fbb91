/*
 * Runs the built sslinfo.exe under mono against openssl s_server instances on loopback and checks
 * its printed report. Each test gets a fresh temporary directory holding a self-signed certificate
 * for localhost, plus a server on a free port; Dispose stops that server and deletes the
 * directory. Tool starts every child process in that directory with XDG_CONFIG_HOME pointed inside
 * it. Mono's user certificate store, filled by TrustServerCertificate or cert-sync, is therefore
 * private to the test, and a test that trusts nothing sees the chain error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace sslinfo.Tests
{
    /// <summary>
    /// Runs sslinfo.exe against an openssl s_server on 127.0.0.1 holding a self-signed certificate
    /// for localhost. Trust comes from a Mono user store under a private XDG_CONFIG_HOME.
    /// </summary>
    public class SslInfoTests : IDisposable
    {
        /// <summary>
        /// Unique to each instance; xUnit builds a new instance for each test.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "sslinfo.tests." + Guid.NewGuid().ToString("N"));
        private readonly int port;
        private readonly Process server;

        public SslInfoTests()
        {
            Directory.CreateDirectory(dir);
            // -nodes leaves the key unencrypted, so s_server can load it without a passphrase.
            Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost -keyout server.key -out server.crt");
            server = Serve("server", out port);
        }

        private Process Serve(string name, out int port)
        {
            // Binding port 0 lets the system choose a free port; the listener is stopped so that
            // openssl can take the port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // With -www the server answers each HTTP request with a status page, which gives
            // sslinfo a response to read.
            var server = Process.Start(new ProcessStartInfo("openssl", $"s_server -accept 127.0.0.1:{port} -cert {name}.crt -key {name}.key -www -quiet")
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Polls for up to 100 × 50 ms until a connection succeeds. If none ever does, the
            // process is returned anyway and the test fails later on its output.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) { Thread.Sleep(50); }
            }
            return server;
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures the server has ended before its directory is deleted.
            if (!server.HasExited) server.Kill();
            server.WaitForExit();
            Directory.Delete(dir, true);
        }

        private string Tool(string file, string args, bool trustStore = false)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            // Every tool, sslinfo included, sees the same private configuration root.
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(dir, "config");
            using (var p = Process.Start(psi))
            {
                // Output and error are joined into one string, which the assertions search.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        private string SslInfo(params string[] args)
        {
            // The exe path is quoted so that an output folder with spaces still forms one
            // argument.
            return Tool("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sslinfo.exe") + "\" " + string.Join(" ", args));
        }

        private void TrustServerCertificate()
        {
            // Mono's user trust directory under the private config root; files there are named by
            // the OpenSSL subject hash plus ".0".
            string trust = Path.Combine(dir, "config", ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            // The hash printed by openssl is trimmed of its newline before it is used as a file
            // name.
            string hash = Tool("openssl", "x509 -hash -noout -in server.crt").Trim();
            File.Copy(Path.Combine(dir, "server.crt"), Path.Combine(trust, hash + ".0"));
        }

        [Fact]
        public void PrintsTheCertificateOfATrustedServer()
        {
            TrustServerCertificate();
            string thumbprint = new X509Certificate2(Path.Combine(dir, "server.crt")).Thumbprint;

            string output = SslInfo($"https://localhost:{port}/");

            Assert.Contains($"Checking Port {port} on Host localhost... Success.", output);
            Assert.Contains("Server certificate validated:", output);
            Assert.Contains("  Subject: CN=localhost", output);
            Assert.Contains("  Thumbprint: " + thumbprint, output);
            Assert.Contains("    DNS Name=localhost", output);
            // s_server -www answers with HTTP/1.0.
            Assert.Contains("HTTP Protocol Version: 1.0", output);
        }

        [Fact]
        public void PrintsTheChainAndExtendedKeyUsageOfACaIssuedServer()
        {
            Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=Test-CA -keyout ca.key -out ca.crt");
            // -CA signs the new certificate with the test CA instead of self-signing it, making it
            // a non-CA leaf for server authentication.
            Tool("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -addext subjectAltName=DNS:localhost -addext basicConstraints=CA:FALSE -addext extendedKeyUsage=serverAuth -CA ca.crt -CAkey ca.key -keyout issued.key -out issued.crt");
            // Imports the CA into the private user store, so the leaf is trusted through its
            // chain.
            Tool("cert-sync", "--user ca.crt");
            Process issued = Serve("issued", out int issuedPort);

            string output = SslInfo($"https://localhost:{issuedPort}/");
            // This extra server is stopped here, because Dispose only stops the one the
            // constructor started.
            issued.Kill();

            // The expected text uses \n line breaks and exact indentation.
            Assert.Contains("  Extended Key Usage:\n    Server Authentication (1.3.6.1.5.5.7.3.1)", output);
            string leaf = new X509Certificate2(Path.Combine(dir, "issued.crt")).Thumbprint;
            string ca = new X509Certificate2(Path.Combine(dir, "ca.crt")).Thumbprint;
            Assert.Contains($"Certificate Chain Information:\n  CN=localhost ({leaf})\n  CN=Test-CA ({ca})\n", output);
        }

        [Fact]
        public void NoChainSkipsTheChainAndAMissingSchemeMeansHttps()
        {
            TrustServerCertificate();

            // Passes no scheme, plus the /nochain switch.
            string output = SslInfo($"localhost:{port}", "/nochain");

            Assert.Contains("Server certificate validated:", output);
            Assert.DoesNotContain("certificate chain", output, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void RejectsAnUntrustedCertificateWithoutPrintingIt()
        {
            // No trust is set up, so validation must fail.
            string output = SslInfo($"https://localhost:{port}/");

            Assert.Contains("Certificate error: RemoteCertificateChainErrors", output);
            Assert.DoesNotContain("Server certificate validated:", output);
            // Running with no arguments must print the usage line.
            Assert.Contains("Usage: sslinfo.exe <url>", Tool("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sslinfo.exe") + "\""));
        }
    }
}
