using zentenix.log;
using zentenix.system.ExtensionMethods;
using System;
using System.IO;
using System.Net;

namespace zentenix.system.Network
{
#pragma warning disable CS0612, CS0618 // Type or member is obsolete - remove in a future version of norlazo.Int64

    /// <summary>
    /// netsh-based binding. It is kept only for existing callers.
    /// </summary>
    [Obsolete("Changed to use HTTPAPI namespace")]
    public class NetSH : CommandLineInterface
    {
        /// <summary>
        /// This must stay identical to the registry AppId bytes in CertificateBindingUtilities, or
        /// the bindings made here will not be edited there.
        /// </summary>
        internal const String APPID = "{4e893f69-206d-49e3-af7e-5813a2cf0281}";
        private const String CERT_STORE_MY = "MY";
        private const String CERT_STORE_ROOT = "Root";
        private const String CL_SHOW_SSLCERT_HOSTNAME = @"http show sslcert hostnameport={0}:{1}";
        private const String CL_SHOW_SSLCERT_IP = @"http show sslcert ipport={0}:{1}";
        /// <summary>
        /// The add commands also turn off legacy TLS on the new binding. This option requires a
        /// netsh version that supports disablelegacytls.
        /// </summary>
        private const String CL_ADD_SSLCERT_HOSTNAME = @"http add sslcert hostnameport={0}:{1} certhash={2} appid={3} certstorename={4} disablelegacytls=enable";
        private const String CL_ADD_SSLCERT_IP = @"http add sslcert ipport={0}:{1} certhash={2} appid={3} certstorename={4} disablelegacytls=enable";
        private const String CL_DEL_SSLCERT_IP = @"http delete sslcert ipport={0}:{1}";
        private const String CL_DEL_SSLCERT_HOSTNAME = @"http delete sslcert hostnameport={0}:{1}";

        /// <summary>
        /// Check if a given hostname or IP address has a certificate bound to it.
        /// You must specify one of either certificateHash or hostname or ipAddress.
        /// If hostname is set, then ipAddress will not be used for the query (there is no way to query both at once).
        /// If certificateHash is set, it will be checked against any bindings with either hostname or ipAddress.
        /// If no certificateHash is set, a match will be found with either hostname or ipAddress.
        /// </summary>
        /// <param name="certificateHash">If set, method checks if this certificate hash is bound to hostname/ipAddr/port.</param>
        /// <param name="hostname">If set, finds the matching binding to this hostname and returns</param>
        /// <param name="ipAddress">If set with no hostname, finds the matching binding to this IP address and returns</param>
        /// <param name="port">Defaults to port 443 (HTTPS), but if set, uses this port instead - must be used with either hostname or ipAddress.</param>
        /// <returns>True if a binding is found, false if it is not.</returns>
        public bool IsHTTPSBound(String certificateHash = null, String hostname = null, String ipAddress = null, Int32 port = 443)
        {
            String arguments = null;
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                // hostnames must only contain valid DNS names - see https://datatracker.ietf.org/doc/html/rfc1123
                hostname = System.Text.RegularExpressions.Regex.Replace(hostname, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);
                arguments = string.Format(CL_SHOW_SSLCERT_HOSTNAME, hostname, port);
            }
            else if (!string.IsNullOrWhiteSpace(ipAddress))
            {
                ipAddress = System.Text.RegularExpressions.Regex.Replace(ipAddress, "([^a-fA-F0-9.:\\[\\]%]+)", String.Empty);
                arguments = string.Format(CL_SHOW_SSLCERT_IP, ipAddress, port);
            }
            else
            {
                arguments = @"http show sslcert";
            }
            // If neither a hostname nor an IP is given, netsh lists all bindings.
            CLIOutput output = RunCommandLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                    arguments);
            if (output.Result != CLIResult.Success)
            {
                log.Log.Write("NETSH Command did not return success.", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The NetSH command did not return success when querying HTTPS status. Check the log for more information.");
            }
            // For a targeted query, exit code 0 alone counts as bound, and the certificate hash is
            // not compared.
            if (!string.IsNullOrWhiteSpace(hostname) || !string.IsNullOrWhiteSpace(ipAddress))
            {
                // check for a specific hostname/ipAddress binding only.
                // if the command succeeds, the binding exists.
                if (output.ExitCode == 0)
                {
                    return true;
                }
            }
            foreach (string line in output.Lines)
            {
                // check for a specific hash only.
                if (!string.IsNullOrWhiteSpace(certificateHash))
                {
                    // Once a hash is given, only the hash is matched, and the hostname and IP
                    // checks below are skipped.
                    if (!line.ToLowerInvariant().Contains(certificateHash.ToLowerInvariant())) continue;
                    return true;
                }
                // check for IP address or hostname
                if (!string.IsNullOrWhiteSpace(hostname) && line.ToLowerInvariant().Contains(hostname.ToLowerInvariant()))
                {
                    return true;
                }
                if (!string.IsNullOrWhiteSpace(ipAddress) && line.ToLowerInvariant().Contains(ipAddress.ToLowerInvariant()))
                {
                    return true;
                }
                // if we don't have a hostname/IP, just look for the line that indicates a binding.
                if (line.Contains("Certificate Hash"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bind the given IP address to the HTTPS port on this machine using the specified certificate.
        /// </summary>
        /// <param name="ipAddress">The valid IP address to bind to HTTPS.</param>
        /// <param name="port">The port to bind for HTTPS/SSL traffic. Usually 443.</param>
        /// <param name="certificateHash">The certificate to use. See, for example, <see cref="X509CertificateHelper.GetCertificateFromStore"/>.Thumbprint</param>
        /// <param name="useRootStore">Set to true to use the root certificate store instead of the personal/My certificate store</param>
        public bool BindHTTPSToIPAddress(String ipAddress, Int32 port, String certificateHash, bool useRootStore)
        {
            String certStore = useRootStore ? CERT_STORE_ROOT : CERT_STORE_MY;

            // The IP must parse as an address before it is sanitized. IsHTTPSBound sanitizes it
            // again before use.
            if (!IPAddress.TryParse(ipAddress, out IPAddress _))
            {
                throw new ApplicationException(string.Format("Could not bind to IP Address {0} - invalid IP.", ipAddress));
            }

            // sha1 hashes require only hexadecimal characters 
            certificateHash = System.Text.RegularExpressions.Regex.Replace(certificateHash, "([^a-fA-F0-9]+)", String.Empty);

            // An existing binding on this ip:port is removed first, because netsh add fails when
            // the endpoint is already bound.
            if (IsHTTPSBound(certificateHash, null, ipAddress, port))
            {
                log.Log.Write("IP address {0} is already bound on port {1}. Removing the binding and re-applying.", LogCat.Information, ipAddress, port);
                try
                {
                    UnbindHTTPSFromIPAddress(ipAddress, port);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            CLIOutput output = RunCommandLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                String.Format(CL_ADD_SSLCERT_IP, ipAddress, port, certificateHash, APPID, certStore));
            if (output.Result != CLIResult.Success)
            {
                log.Log.Write("NETSH Command did not return success.", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The NetSH command did not return success when binding IP to HTTPS. Check the log for more information.");
            }
            // When ExitCode is anything other than 0, this method throws and never returns false.
            if (output.ExitCode == 0) return true;
            if (output.ExitCode == 1312)
            {
                log.Log.Write("The certificate could not be read from the certificate store (netsh error 1312).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be read from the certificate store (netsh error 1312).");
            }
            else if (output.ExitCode == 1332)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS url (netsh error 1332).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS url (netsh error 1332).");
            }
            else if (output.ExitCode == 87)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service: Url reservation add failed (netsh error 87).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS service: Url reservation add failed (netsh error 87).");
            }
            else
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service (netsh error {0}).", LogCat.Warning, output.ExitCode);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS service (netsh error " + output.ExitCode.ToString() + ").");
            }
        }

        /// <summary>
        /// Bind the given hostname to the HTTPS port on this machine using the specified certificate.
        /// </summary>
        /// <param name="hostname">The valid hostname to bind to HTTPS. Must be externally resolvable via DNS.</param>
        /// <param name="port">The port to bind for HTTPS/SSL traffic. Usually 443.</param>
        /// <param name="certificateHash">The certificate to use. See, for example, <see cref="X509CertificateHelper.GetCertificateFromStore"/>.Thumbprint</param>
        /// <param name="useRootStore">Set to true to use the root certificate store instead of the personal/My certificate store</param>
        public bool BindHTTPSToHostname(String hostname, Int32 port, String certificateHash, bool useRootStore)
        {
            String certStore = useRootStore ? CERT_STORE_ROOT : CERT_STORE_MY;

            //hostnames must only contain valid DNS names - see https://datatracker.ietf.org/doc/html/rfc1123
            // since hostname could contain invalid characters, see if we can trim them out and still make a valid hostname.
            // any over the top spaces are removed
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname, @"[^a-zA-Z0-9-._~:/?#\[\]@!$&'()*+,;%=]+", String.Empty);
            // sha1 hashes require only hexadecimal characters 
            certificateHash = System.Text.RegularExpressions.Regex.Replace(certificateHash, "([^a-fA-F0-9]+)", String.Empty);

            // A binding already on host:port is deleted before being re-added, which leaves the
            // host briefly unbound between the two steps.
            if (IsHTTPSBound(certificateHash, hostname, null, port))
            {
                log.Log.Write("Hostname {0} is already bound. Removing the binding and re-applying.", LogCat.Information, hostname);
                try
                {
                    UnbindHTTPSFromHostname(hostname, port);
                }
                catch (Exception)
                {
                    throw;
                }
            }

            CLIOutput output = RunCommandLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                String.Format(CL_ADD_SSLCERT_HOSTNAME, hostname, port, certificateHash, APPID, certStore));
            if (output.Result != CLIResult.Success)
            {
                log.Log.Write("NETSH Command did not return success.", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The NetSH command did not return success when binding hostname to HTTPS. Check the log for more information.");
            }

            if (output.ExitCode == 0) return true;
            if (output.ExitCode == 1312)
            {
                log.Log.Write("The certificate could not be read from the certificate store (netsh error 1312).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be read from the certificate store (netsh error 1312).");
            }
            else if (output.ExitCode == 1332)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS url (netsh error 1332).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS url (netsh error 1332).");
            }
            else if (output.ExitCode == 87)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service: Url reservation add failed (netsh error 87).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS service: Url reservation add failed (netsh error 87).");
            }
            else
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service (netsh error {0}).", LogCat.Warning, output.ExitCode);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be bound to the OVERLAPS service (netsh error " + output.ExitCode.ToString() + ").");
            }
        }

        /// <summary>
        /// Remove an existing HTTPS SSL Binding to an IP address.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool UnbindHTTPSFromIPAddress(String ipAddress, Int32 port)
        {
            // The IP is not parsed here, only stripped of characters, so an invalid address is
            // passed to netsh and reported through its exit code.
            if (!string.IsNullOrEmpty(ipAddress)) ipAddress = System.Text.RegularExpressions.Regex.Replace(ipAddress, "([^a-fA-F0-9.:\\[\\]%]+)", String.Empty);
            CLIOutput output = RunCommandLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                String.Format(CL_DEL_SSLCERT_IP, ipAddress, port));
            if (output.Result != CLIResult.Success)
            {
                log.Log.Write("NETSH Command did not return success.", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The NetSH command did not return success when unbinding ip from HTTPS. Check the log for more information.");
            }

            if (output.ExitCode == 0) return true;
            if (output.ExitCode == 1312)
            {
                log.Log.Write("The certificate could not be read from the certificate store (netsh error 1312).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be read from the certificate store (netsh error 1312).");
            }
            else if (output.ExitCode == 1332)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS url (netsh error 1332).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound to the OVERLAPS url (netsh error 1332).");
            }
            else if (output.ExitCode == 87)
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service: Url reservation add failed (netsh error 87).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound to the OVERLAPS service: Url reservation add failed (netsh error 87).");
            }
            else
            {
                log.Log.Write("The certificate could not be bound to the OVERLAPS service (netsh error {0}).", LogCat.Warning, output.ExitCode);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound to the OVERLAPS service (netsh error " + output.ExitCode.ToString() + ").");
            }
        }

        /// <summary>
        /// Remove an existing HTTPS SSL Binding to a hostname.
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="port"></param>
        /// <returns></returns>
        public bool UnbindHTTPSFromHostname(String hostname, Int32 port)
        {
            //hostnames must only contain valid DNS names - see https://datatracker.ietf.org/doc/html/rfc1123
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);


            CLIOutput output = RunCommandLine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "netsh.exe"),
                String.Format(CL_DEL_SSLCERT_HOSTNAME, hostname, port));
            if (output.Result != CLIResult.Success)
            {
                log.Log.Write("NETSH Command did not return success.", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The NetSH command did not return success when unbinding hostname from HTTPS. Check the log for more information.");
            }

            if (output.ExitCode == 0) return true;
            if (output.ExitCode == 1312)
            {
                log.Log.Write("The certificate could not be read from the certificate store (netsh error 1312).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be read from the certificate store (netsh error 1312).");
            }
            else if (output.ExitCode == 1332)
            {
                log.Log.Write("The certificate could not be unbound from the OVERLAPS url (netsh error 1332).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound from the OVERLAPS url (netsh error 1332).");
            }
            else if (output.ExitCode == 87)
            {
                log.Log.Write("The certificate could not be unbound from the OVERLAPS service: Url reservation add failed (netsh error 87).", LogCat.Warning);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound from the OVERLAPS service: Url reservation add failed (netsh error 87).");
            }
            else
            {
                log.Log.Write("The certificate could not be unbound from the OVERLAPS service (netsh error {0}).", LogCat.Warning, output.ExitCode);
                output.OutputToLog();
                throw new ApplicationException("The certificate could not be unbound from the OVERLAPS service (netsh error " + output.ExitCode.ToString() + ").");
            }
        }
    }
#pragma warning restore CS0612, CS0618 // Type or member is obsolete - remove in a future version of norlazo.Int64
}
