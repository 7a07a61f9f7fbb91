/*
 * Probes a host given on the command line and prints what it learns about its TLS setup. Main
 * turns the argument into an https URL and runs four steps in order: an ICMP ping, a TCP connect
 * to the URL's port, a GET request whose certificate callback prints the server certificate and
 * optionally its chain, and a POST whose request stream is read by reflection for the negotiated
 * protocol and algorithms. The two web requests share process-wide ServicePointManager settings
 * and the static ValidateCertChain flag, which Main sets before either request runs. Network
 * failures in each step are caught and printed, so one failing step does not stop the later ones.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace sslinfo
{
    class Program
    {
        /// <summary>
        /// Reads the URL from args[0] and an optional second argument. Only the exact,
        /// case-sensitive string /nochain turns chain printing off.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("SSL/TLS Information Tool");
            Console.WriteLine("Copyright ©2021 Example Tools Co.");
            Console.WriteLine("----------------------------------");
            Console.WriteLine(" ");

            if (args == null || args.Length == 0)
            {
                Console.WriteLine("Usage: sslinfo.exe <url>");
                return;
            }
            if (args.Length > 1 && args[1] == "/nochain")
            {
                ValidateCertChain = false;
            }

            string url = args[0];

            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "https://" + url;
            }

            // The ping and port results are not checked, so the certificate steps run even when
            // both fail.
            PingHost(url);
            CheckPort(url);

            Console.WriteLine(" ");

            GetCertificate(url);
            GetCertificateNegotiationData(url);
        }

        /// <summary>
        /// Sends one ICMP echo to the URL's host with a 1500 ms timeout and returns true only on
        /// Success. A timeout or any other status returns false. An exception, such as a host name
        /// that cannot be resolved, is printed and also gives false.
        /// </summary>
        static bool PingHost(string url)
        {
            Uri uri = new Uri(url);
            var host = uri.GetComponents(UriComponents.Host, UriFormat.UriEscaped);

            Console.Write("Pinging {0}...", host);

            try
            {
                using (Ping ping = new Ping())
                {
                    var timeout = 1500;
                    PingReply reply = ping.Send(host, timeout);

                    if (reply.Status == IPStatus.Success)
                    {
                        Console.WriteLine(" Success in {0}ms.", reply.RoundtripTime);
                        return true;
                    }
                    else if (reply.Status == IPStatus.TimedOut)
                    {
                        Console.WriteLine(" Timed out after {0}ms (ICMP may be blocked).", timeout);
                        return false;
                    }
                    else
                    {
                        Console.WriteLine(" Failed with result {0} in {1}ms.", reply.Status, reply.RoundtripTime);
                        return false;
                    }
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine(" Error.");
                Console.WriteLine("Ping failed with the error: {0}", Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Tests whether a TCP connection to the URL's host and port opens within 1500 ms. It
        /// returns true only if the connect completes in time without error.
        /// </summary>
        static bool CheckPort(string url)
        {
            Uri uri = new Uri(url);
            var host = uri.GetComponents(UriComponents.Host, UriFormat.Unescaped);
            var port = uri.GetComponents(UriComponents.Port, UriFormat.Unescaped);
            if (string.IsNullOrWhiteSpace(port))
            {
                port = "443";
            }
            var iport = 443;
            // TryParse sets the out value to 0 on failure, so it is reset to 443 here when the
            // text is not a number.
            if (!int.TryParse(port, out iport))
            {
                iport = 443;
            }

            Console.Write("Checking Port {0} on Host {1}...", iport, host);

            try
            {
                var timeout = 1500;
                using (TcpClient tcp = new TcpClient())
                {
                    try
                    {
                        // BeginConnect runs in the background. If the wait handle is not signalled
                        // within the timeout, the method returns false without calling EndConnect,
                        // and the using block disposes the client.
                        IAsyncResult ar = tcp.BeginConnect(host, iport, null, null);
                        if (!ar.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(timeout)))
                        {
                            Console.WriteLine(" Failed.");
                            return false;
                        }
                        // EndConnect rethrows a connect failure such as a refused connection,
                        // which the inner catch reports as Failed.
                        tcp.EndConnect(ar);
                        Console.WriteLine(" Success.");
                        return true;
                    }
                    catch (Exception)
                    {
                        Console.WriteLine(" Failed.");
                        return false;
                    }
                }
            }
            catch (SocketException)
            {
                Console.WriteLine(" Failed.");
                return false;
            }
            catch (Exception Ex)
            {
                Console.WriteLine(" Failed");
                Console.WriteLine("Port check failed with the error: {0}", Ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Set by Main from the /nochain switch before any request is made. The certificate
        /// callback reads it to decide whether to build and print the chain.
        /// </summary>
        private static bool ValidateCertChain = true;

        /// <summary>
        /// Certificate callback that both request methods register on ServicePointManager; it runs
        /// during the TLS handshake. With no policy errors it prints the certificate and returns
        /// true, so the request goes on. Otherwise it prints the errors and returns false, which
        /// makes the request throw and its caller print the error message.
        /// </summary>
        static bool ValidateServerCertificate(
        object sender,
        X509Certificate certificate,
        X509Chain chain,
        SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                Console.WriteLine("Server certificate validated:");

                // Wrapped as X509Certificate2 to reach the dates, thumbprint and extensions.
                X509Certificate2 cert = new X509Certificate2(certificate);

                Console.WriteLine("  Certificate Friendly Name: {0}", cert.FriendlyName);
                Console.WriteLine("  Issuer: {0}", cert.Issuer);
                Console.WriteLine("  Subject: {0}", cert.Subject);
                Console.WriteLine("  Thumbprint: {0}", cert.Thumbprint);

                Console.WriteLine("  Valid From: " + cert.NotBefore.ToLongDateString() + " " + cert.NotBefore.ToLongTimeString());
                Console.WriteLine("  Valid Until: " + cert.NotAfter.ToLongDateString() + " " + cert.NotAfter.ToLongTimeString());

                // Compared against each extension's OID friendly name.
                var extensions = new[] { "Subject Alternative Name", "Key Usage", "Enhanced Key Usage", "Basic Constraints" };

                foreach (X509Extension ext in cert.Extensions)
                {
                    try
                    {
                        // Format(true) renders the extension's value as multi-line text.
                        AsnEncodedData asndata = new AsnEncodedData(ext.Oid, ext.RawData);

                        var data = asndata.Format(true);

                        // Only the four extensions named above are printed; the match is on the
                        // OID friendly name, which Windows may give in the local language, so
                        // other names are skipped. Extended Key Usage is matched by its OID, as
                        // Mono names it differently.
                        if (extensions.Contains(ext.Oid.FriendlyName) || ext.Oid.Value == "2.5.29.37")
                        {
                            Console.WriteLine("  {0}:", ext.Oid.FriendlyName);
                            // Blank lines from the formatted text are dropped, and each remaining
                            // line is indented under the extension name.
                            foreach (var res in data.Split('\n'))
                            {
                                if (!string.IsNullOrWhiteSpace(res))
                                {
                                    Console.WriteLine("    {0}", res);
                                }
                            }
                        }
                    }
                    catch (Exception) { }
                }

                if (ValidateCertChain)
                {
                    try
                    {
                        // A new chain is built, as Mono cannot build the one it passed in again,
                        // and without the revocation check the handshake skips too; the /nochain
                        // switch only skips printing and is not needed for the handshake to succeed.
                        chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
                        if (!chain.Build(cert))
                        {
                            Console.WriteLine("Failed to build certificate chain for validation.");
                        }
                        else
                        {
                            // A chain of only one element prints nothing here. Only a chain with
                            // at least one certificate above the leaf is listed.
                            if (chain.ChainElements != null && chain.ChainElements.Count > 1)
                            {
                                Console.WriteLine(" ");
                                Console.WriteLine("Certificate Chain Information:");
                                foreach (X509ChainElement element in chain.ChainElements)
                                {
                                    if (element.Certificate != null)
                                    {
                                        Console.WriteLine("  {0} ({1})", element.Certificate.Subject, element.Certificate.Thumbprint);

                                        // Verify runs its own validation with a basic policy,
                                        // separate from the NoCheck chain built above. It can
                                        // therefore report a failure for an element that the chain
                                        // accepted.
                                        if (!element.Certificate.Verify())
                                        {
                                            Console.WriteLine("    Verification failed.");
                                        }
                                        // Each status entry prints with its flag name and
                                        // descriptive text.
                                        foreach (X509ChainStatus chainStatus in element.ChainElementStatus)
                                        {
                                            Console.WriteLine("    Status: {0} ({1})", chainStatus.Status, chainStatus.StatusInformation);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                // True is returned even if the chain could not be built; only the policy errors
                // decide acceptance.
                return true;
            }
            // sslPolicyErrors is a flags value, so several errors can print together, for example
            // RemoteCertificateNameMismatch together with RemoteCertificateChainErrors.
            Console.WriteLine("Certificate error: {0}", sslPolicyErrors);
            return false;
        }

        /// <summary>
        /// Holds what ExtractSslProtocol reads. A fresh instance has Protocols None (0), null
        /// strings and HandshakeCompleted false, which is what callers see when nothing could be
        /// read.
        /// </summary>
        class SslProtocolInfo
        {
            public SslProtocols Protocols;
            public string CipherAlgorithm;
            public string HashAlgorithm;
            public string KeyExchangeAlgorithm;
            public bool HandshakeCompleted;
        }

        /// <summary>
        /// Reads the negotiated TLS details from a request stream by following non-public members
        /// by name: the stream's Connection, its UsingSecureStream flag, its NetworkStream and the
        /// m_Worker field that holds the security context. GetProperty and GetField return null for
        /// a name that is not found, so the next GetValue throws a NullReferenceException, which
        /// the caller catches and prints.
        /// </summary>
        private static SslProtocolInfo ExtractSslProtocol(Stream stream)
        {
            if (stream == null)
            {
                return new SslProtocolInfo();
            }

            BindingFlags bindingFlags = BindingFlags.NonPublic | BindingFlags.Instance;
            Stream bstream = stream;
            // A stream whose direct base type is GZipStream or DeflateStream is unwrapped to its
            // BaseStream, so the reflection starts at the underlying stream.
            if (stream.GetType().BaseType == typeof(GZipStream))
            {
                bstream = (stream as GZipStream).BaseStream;
            }
            else if (stream.GetType().BaseType == typeof(DeflateStream))
            {
                bstream = (stream as DeflateStream).BaseStream;
            }

            var connection = bstream.GetType().GetProperty("Connection", bindingFlags).GetValue(bstream);

            bool usingSecureStream = (bool)connection.GetType().GetProperty("UsingSecureStream", bindingFlags).GetValue(connection);
            // A plain, unencrypted connection returns the empty info rather than reading a
            // security context.
            if (!usingSecureStream)
            {
                return new SslProtocolInfo();
            }

            SslProtocolInfo info = new SslProtocolInfo();

            var networkStream = connection.GetType().GetProperty("NetworkStream", bindingFlags).GetValue(connection);
            var securityContext = networkStream.GetType().GetField("m_Worker", bindingFlags).GetValue(networkStream);
            info.Protocols = (SslProtocols)securityContext.GetType().GetProperty("SslProtocol", bindingFlags).GetValue(securityContext);
            info.CipherAlgorithm = securityContext.GetType().GetProperty("CipherAlgorithm", bindingFlags).GetValue(securityContext).ToString();
            info.HashAlgorithm = securityContext.GetType().GetProperty("HashAlgorithm", bindingFlags).GetValue(securityContext).ToString();
            info.KeyExchangeAlgorithm = securityContext.GetType().GetProperty("KeyExchangeAlgorithm", bindingFlags).GetValue(securityContext).ToString();
            // The boolean is compared through its text, where true prints as True.
            info.HandshakeCompleted = securityContext.GetType().GetProperty("HandshakeCompleted", bindingFlags).GetValue(securityContext).ToString() == "True";
            return info;
        }
        /// <summary>
        /// Sends a GET mainly for its handshake. The certificate callback prints the certificate
        /// while the connection is set up, the response is closed at once, and then the service
        /// point's HTTP version is printed.
        /// </summary>
        static void GetCertificate(string url, bool showResponseHeaders = false)
        {
            ServicePointManager.Expect100Continue = true;
            // The protocol and callback settings are process-wide and stay in force for the later
            // POST.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            var request = WebRequest.CreateHttp(url);
            // With a 1500 ms timeout, a slow server ends in the catch below.
            request.Timeout = 1500;
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident / 7.0; rv: 11.0) like Gecko";
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate;q=0.8");
            request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
                response.Close();
            }
            catch (Exception Ex)
            {
                // Any failure, including a certificate the callback rejected, prints the message
                // and skips the version output.
                Console.WriteLine("An error occurred: {0}", Ex.Message);
                return;
            }

            Console.WriteLine(" ");
            Console.WriteLine("HTTP Protocol Version: {0}", request.ServicePoint.ProtocolVersion);
            // Headers print only when the caller passes true; Main uses the default false.
            if (showResponseHeaders && response.Headers != null)
            {
                Console.WriteLine("Response Headers:");
                for (int i = 0; i < response.Headers.Count; ++i)
                {
                    Console.WriteLine("  {0} = {1}", response.Headers.Keys[i], response.Headers[i]);
                }
            }
        }

        /// <summary>
        /// Opens a POST request stream, which sets up the connection and TLS handshake before any
        /// body is sent. It then reads the negotiated details from that stream and prints them. No
        /// body is written and no response is read.
        /// </summary>
        static void GetCertificateNegotiationData(string url)
        {
            ServicePointManager.Expect100Continue = true;
            // These settings are process-wide and repeat those in GetCertificate so this method
            // gives the same result when called on its own; every protocol version listed is offered.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
            var request = WebRequest.CreateHttp(url);
            request.Timeout = 1500;
            request.Method = "POST";
            request.AllowAutoRedirect = true;
            request.CookieContainer = new CookieContainer();
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident / 7.0; rv: 11.0) like Gecko";
            request.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
            request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip, deflate;q=0.8");
            request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");

            Console.WriteLine(" ");
            try
            {
                // The using block disposes the stream once the details have been printed.
                using (var stream = request.GetRequestStream())
                {
                    var info = ExtractSslProtocol(stream);

                    Console.WriteLine("Negotiated SSL Info:");
                    // SslProtocols values grow with the version, so Ssl3, Tls and Tls11 fall below
                    // Tls12 and get the warning. An empty info has None, which is 0, and gets it
                    // too.
                    if (info.Protocols < SslProtocols.Tls12)
                    {
                        Console.WriteLine("  Protocol Version:       {0}  ** WARNING **", info.Protocols);
                    }
                    else
                    {
                        Console.WriteLine("  Protocol Version:       {0}", info.Protocols);
                    }
                    Console.WriteLine("  Cipher Algorithm:       {0}", info.CipherAlgorithm);
                    Console.WriteLine("  Hash Algorithm:         {0}", info.HashAlgorithm);
                    Console.WriteLine("  Key Exchange Algorithm: {0}", info.KeyExchangeAlgorithm);
                    Console.WriteLine("  Handshake Completed:    {0}", info.HandshakeCompleted);
                }
            }
            catch (Exception Ex)
            {
                Console.WriteLine("An error occurred: {0}", Ex.Message);
                return;
            }
        }
    }
}
