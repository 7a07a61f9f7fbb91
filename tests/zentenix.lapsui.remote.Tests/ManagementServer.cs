using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using zentenix.http;
using zentenix.http.Config;
using zentenix.lapsui.remote.common;
using zentenix.lapsui.remote.common.DataTransfer;
using zentenix.lapsui.remote.common.WebRequestHandler;
using zentenix.resourcemanager;
using zentenix.system;
using zentenix.system.Security;
using EndPoint = zentenix.lapsui.remote.common.EndPoint;

namespace zentenix.lapsui.remote.Tests
{
    /// <summary>
    /// The host end, in an AppDomain of its own so its static stores and keys are apart from the
    /// client's: the real WebHost with zentenix.lapsui.remote.common's handler on the management port, as ServiceHandler adds it.
    /// </summary>
    public class ManagementServer : MarshalByRefObject
    {
        private WebHost host;
        private string[] certificateFiles;

        public string HostPublicKey => EndPoint.PublicKey;
        public string HostUri { get; private set; }

        public void Start()
        {
            int httpPort = FreePort(), managementPort = FreePort();

            // Mono's HttpListener takes the certificate of an https port from these two files.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            string cer = Path.Combine(dir, managementPort + ".cer"), pvk = Path.Combine(dir, managementPort + ".pvk"), pem = Path.Combine(dir, managementPort + ".pem");
            Directory.CreateDirectory(dir);
            do
            {
                Openssl("req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1/O=" + Guid.NewGuid().ToString("N") + " -addext subjectAltName=IP:127.0.0.1 -keyout \"" + pem + "\" -outform DER -out \"" + cer + "\"");
                Openssl("rsa -in \"" + pem + "\" -outform PVK -pvk-none -out \"" + pvk + "\"");
            }
            while (!MonoTlsTakesKey(File.ReadAllBytes(pvk)));

            // The client trusts it, as an administrator would set it up: Mono's TLS reads trusted
            // roots from this folder, one PEM file per subject hash.
            string trust = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            Directory.CreateDirectory(trust);
            string trusted = Path.Combine(trust, Openssl("x509 -inform DER -in \"" + cer + "\" -noout -hash").Trim() + ".0");
            Openssl("x509 -inform DER -in \"" + cer + "\" -out \"" + trusted + "\"");
            certificateFiles = new[] { cer, pvk, pem, trusted };

            PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
            EndPoint.PrivateKey = privateKey;
            EndPoint.PublicKey = publicKey;
            MessageChainHandler.InitialiseHost(Encryption.GenerateSalt(32));

            ManagementRequestHandler.RequestHandlerConfiguration.ManagementPort = managementPort;
            ManagementRequestHandler.RequestHandlerConfiguration.IPWhitelist = new List<string> { "127.0.0.1" };
            ResourceManager.RefreshDynamicCache();

            var config = new WebHostConfig(new List<string> { "127.0.0.1" }) { HTTPPort = httpPort, HostIPAddress = "127.0.0.1" };
            config.ValidateValues();
            host = new WebHost(config, typeof(ManagementRequestHandler));
            host.AddPortSpecificHandler(managementPort, typeof(ManagementRequestHandler));
            host.Start();

            HostUri = "https://127.0.0.1:" + managementPort + "/";
        }

        /// <summary>
        /// What an administrator hands a new client: a one-time password in the cache and the
        /// host's key and address, encrypted with a password.
        /// </summary>
        public string NewRegistrationToken(string password)
        {
            byte[] otp = Encryption.GenerateSalt(32);
            OTPCache.AddOTP(otp, DateTime.UtcNow.AddMinutes(OTPCache.OTP_EXPIRY_TIME_MINS));
            var info = new RegistrationInformation() { HostPublicKey = EndPoint.PublicKey, HostURI = HostUri, OneTimePassword = otp };
            return Encryption.BytesToBase64String(info.Serialize(password));
        }

        public void AllowOnly(string ipAddress)
        {
            ManagementRequestHandler.RequestHandlerConfiguration.IPWhitelist = new List<string> { ipAddress };
        }

        public string ClientPublicKey(byte[] clientId) => ClientStore.GetClient(clientId)?.PublicKey;

        public byte[] ClientMasterKey(byte[] clientId) => ClientStore.GetClient(clientId)?.MasterKey;

        public bool OtpUnused(byte[] otp) => OTPCache.ValidateOTP(otp) == OTPCache.OTPValidationResult.Validated;

        public void Stop()
        {
            host.Stop();
            foreach (string file in certificateFiles) { File.Delete(file); }
        }

        public override object InitializeLifetimeService() => null;

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Mono's TLS turns down a key whose stored CRT values or private exponent begin with a zero
        /// byte (about one key in sixty); such a key is made again. These are the ends of P, Q, DP, DQ,
        /// InverseQ and D in a 2048-bit PVK file.
        /// </summary>
        private static bool MonoTlsTakesKey(byte[] pvk) => new[] { 428, 556, 684, 812, 940, 1196 }.All(end => pvk[end - 1] != 0);

        private static string Openssl(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) { throw new InvalidOperationException("openssl " + arguments); }
                return output;
            }
        }
    }
}
