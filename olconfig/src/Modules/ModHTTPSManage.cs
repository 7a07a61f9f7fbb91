/*
 * Adds an https command to the configuration tool that installs a certificate and binds it to
 * HTTPS endpoints, removes such bindings, switches HTTPS on or off for the service, or turns off
 * client certificate checks on existing bindings. AddCmdLineParams registers the switches and
 * parameters on the shared CmdLine, and ProcessModule later reads them and runs one action, tried
 * in this order: help, enable, disable, certfile, thumbprint, unbind, then clearing client
 * certificate checks. The bind and unbind helpers first walk a list of hostnames to create or
 * delete name-based (SNI) bindings, then handle a single IP binding, and stop at the first
 * failure. A successful bind also turns HTTPS on, and /restart restarts the service; each failing
 * action returns its own non-zero code.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using zentenix.http.Security;
using zentenix.lapsui.service.Utilities;
using zentenix.system.Network;
using zentenix.system.Network.HttpApi;
using zentenix.system.Windows;
using configuration = zentenix.lapsui.configuration;

namespace olconfig.Modules
{
    /// <summary>
    /// Implements IConfigModule, so it is driven by a call to AddCmdLineParams followed by
    /// ProcessModule on the same CmdLine.
    /// </summary>
    class ModHTTPSManage : IConfigModule
    {
        /// <summary>
        /// Must run before ProcessModule, which looks up cmd by exactly these keys; /port is
        /// registered with "443" as its default value, and ProcessModule also falls back to 443 on
        /// its own.
        /// </summary>
        public void AddCmdLineParams(CmdLine cmd)
        {
            cmd.AddSwitch("https");
            cmd.AddSwitch("/help");
            cmd.AddSwitch("/enable");
            cmd.AddSwitch("/disable");
            cmd.AddSwitch("/unbind");
            cmd.AddParam("/certfile", null);
            cmd.AddParam("/password", null);
            cmd.AddParam("/thumbprint", null);
            cmd.AddParam("/ipaddress", null);
            cmd.AddParam("/hostname", null);
            cmd.AddParam("/port", "443");
            cmd.AddParam("/store", null);
            cmd.AddSwitch("/restart");
            cmd.AddSwitch("/disableclientcertcheck");
        }

        /// <summary>
        /// Only prints text; it is shown when https is given alone or together with /help or /?.
        /// </summary>
        private void ShowHelp()
        {
            Console.WriteLine("https /enable [/restart]  - Enable HTTPS in OVERLAPS and optionally restart the service");
            Console.WriteLine("https /disable [/restart] - Disable HTTPS in OVERLAPS and optionally restart the service");
            Console.WriteLine(" ");
            Console.WriteLine("Install using a Certificate File (*.pfx) with the certificate password if required:");
            Console.WriteLine("  https /certfile <filename> [/password <password>] [/store <My|Root>]");
            Console.WriteLine(" ");
            Console.WriteLine("Install using an already installed Certificate (in the Local Computer/Personal Store or Trusted Root Authorities):");
            Console.WriteLine("  https /thumbprint <certid> /store <My|Root>");
            Console.WriteLine(" ");
            Console.WriteLine("Disable Client Certificate checks on existing certificate bindings (to stop browsers prompting users for a certificate, requires a server restart):");
            Console.WriteLine("  https /disableclientcertcheck");
            Console.WriteLine(" ");
            Console.WriteLine("Unbind an existing certificate binding:");
            Console.WriteLine(" https /unbind [/ipaddress <ip>] [/hostname <host>] [/port <port>]");
            Console.WriteLine("Options:");
            Console.WriteLine("  /ipaddress <ip>  - Specify the IP address to bind to. Leave blank to use the localhost (recommended), OR:");
            Console.WriteLine("  /hostname <host> - Specify the URL or semicolon list of hostnames to bind to.");
            Console.WriteLine("  /port <port>     - The SSL/TLS port (default: 443)");
            Console.WriteLine("  /store <My|Root> - Which certificate store to use (My for Self Signed, Root for third party)");
            Console.WriteLine("  /restart         - Restart the OVERLAPS service if successfuly (required to enable HTTPS)");
            Console.WriteLine(" ");
            Console.WriteLine("Examples:");
            Console.WriteLine("  https /certfile mycert.pfx /password ABC123 /restart");
            Console.WriteLine("    Installs the \"mycert.pfx\" certificate and binds it to the local IP of the server, then restarts OVERLAPS.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /certfile mycert.pfx /ipaddress 192.168.12.12 /port 8443");
            Console.WriteLine("    Installs the \"mycert.pfx\" certificate and binds it to a specific IP address and port.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /certfile mycert.pfx /hostname overlaps.mynetwork.com /port 8443");
            Console.WriteLine("    Installs the \"mycert.pfx\" certificate and binds it to a specific hostname and port.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /certfile mycert.pfx /hostname overlaps.mynetwork.com;*.mynetwork.com /port 8443");
            Console.WriteLine("    Installs the \"mycert.pfx\" wildcard certificate and binds it to both the specific hostname and the wildcard.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /thumbprint 39b68d45fdbfb49e6b4f70d0063a87b3b8fe4e1d /ipaddress 0.0.0.0 /port 443 /store Root");
            Console.WriteLine("    Binds to an already installed certificate identified by its thumbprint.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /unbind /ipaddress 192.168.12.12 /port 8443");
            Console.WriteLine("    Unbinds the certificate from a specific IP address and port.");
            Console.WriteLine(" ");
            Console.WriteLine("  https /unbind /hostname overlaps.mynetwork.com");
            Console.WriteLine("    Unbinds the certificate from a specific hostname using the default port (443).");
        }

        public int ProcessModule(CmdLine cmd)
        {
            // Unless the https keyword was given, the module does nothing and returns 0.
            if (cmd["https"].IsSet)
            {
                // get help for instructions
                if (cmd.CountSet == 1 || cmd["/help"].IsSet || cmd["/?"].IsSet)
                {
                    // A CountSet of 1 means only the https keyword itself was set, so a bare
                    // "https" shows help instead of doing nothing.
                    ShowHelp();
                }

                // enable HTTPS
                else if (cmd["/enable"].IsSet)
                {
                    // Enable and disable only change the HTTPS setting and touch no certificate or
                    // binding; the service is restarted only when /restart is also given.
                    ServiceUtil.EnableHTTPS();
                    if (cmd["/restart"].IsSet) ServiceUtil.RestartService();
                }

                // disable HTTPS
                else if (cmd["/disable"].IsSet)
                {
                    ServiceUtil.DisableHTTPS();
                    if (cmd["/restart"].IsSet) ServiceUtil.RestartService();
                }

                // bind using certfile
                else if (cmd["/certfile"].IsSet)
                {
                    // defaults
                    if (cmd["/hostname"].IsSet == false && cmd["/ipaddress"].IsSet == false)
                    {
                        Console.WriteLine("No Hostname or IP Address specified. Defaulting to '0.0.0.0'.");
                        cmd["/ipaddress"].SetValue("0.0.0.0");
                    }

                    int port;
                    // Falls back to 443 when /port is absent, is not an integer, or lies outside 1
                    // to 65535, so "/port 70000" and "/port abc" both end up as 443.
                    if (!cmd["/port"].IsSet || !int.TryParse(cmd["/port"].Value, out port) || port < 1 || port > 65535)
                        port = 443;

                    // Null leaves the store choice to BindCertificateFromFile, which decides from
                    // whether the certificate is self-signed; any /store value other than "root"
                    // (compared case-insensitively) selects the personal store.
                    bool? usestore = null;
                    if (cmd["/store"].IsSet) usestore = string.Compare(cmd["/store"].Value, "root", true) == 0;

                    if (BindCertificateFromFile(cmd["/certfile"].Value, cmd["/password"].Value,
                            cmd["/hostname"].Value, cmd["/ipaddress"].Value, port, usestore, cmd["/verbose"].IsSet))
                    {
                        Console.WriteLine("SSL Certificate successfully bound.");
                        // HTTPS is switched on only after the binding succeeded; a failed bind
                        // returns 10 and leaves the setting as it was.
                        ServiceUtil.EnableHTTPS();
                        if (cmd["/restart"].IsSet) ServiceUtil.RestartService();
                    }
                    else return 10;
                }

                // bind using an already installed certificate
                else if (cmd["/thumbprint"].IsSet)
                {
                    // defaults
                    if (cmd["/hostname"].IsSet == false && cmd["/ipaddress"].IsSet == false)
                    {
                        Console.WriteLine("No Hostname or IP Address specified. Defaulting to '0.0.0.0'.");
                        cmd["/ipaddress"].SetValue("0.0.0.0");
                    }

                    int port;
                    if (!cmd["/port"].IsSet || !int.TryParse(cmd["/port"].Value, out port) || port < 1 || port > 65535)
                        port = 443;

                    // Unlike the file branch, nothing is detected here: without /store, or with
                    // any value other than "root", the personal (My) store is used.
                    bool usestore = false;
                    if (cmd["/store"].IsSet) usestore = string.Compare(cmd["/store"].Value, "root", true) == 0;

                    if (BindCertificateFromThumbprint(cmd["/thumbprint"].Value,
                            cmd["/hostname"].Value, cmd["/ipaddress"].Value, port, usestore, cmd["/verbose"].IsSet))
                    {
                        Console.WriteLine("SSL Certificate successfully bound.");
                        ServiceUtil.EnableHTTPS();
                        if (cmd["/restart"].IsSet) ServiceUtil.RestartService();
                    }
                    else return 11;
                }

                // remove binding
                else if (cmd["/unbind"].IsSet)
                {
                    // defaults
                    if (cmd["/hostname"].IsSet == false && cmd["/ipaddress"].IsSet == false)
                    {
                        Console.WriteLine("No Hostname or IP Address specified. Defaulting to '0.0.0.0'.");
                        cmd["/ipaddress"].SetValue("0.0.0.0");
                    }

                    int port;
                    if (!cmd["/port"].IsSet || !int.TryParse(cmd["/port"].Value, out port) || port < 1 || port > 65535)
                        port = 443;

                    // Unbinding never changes the HTTPS setting; on failure the helper has already
                    // printed the cause, and 12 is returned.
                    if (UnbindCertificate(cmd["/hostname"].Value, cmd["/ipaddress"].Value, port, cmd["/verbose"].IsSet))
                    {
                        Console.WriteLine("SSL Certificate successfully unbound.");
                        if (cmd["/restart"].IsSet) ServiceUtil.RestartService();
                    }
                    else
                    {
                        Console.WriteLine("SSL Certificate could not be unbound.");
                        return 12;
                    }
                }

                // disable client certificate requirement for existing bindings
                else if (cmd["/disableclientcertcheck"].IsSet)
                {
                    try
                    {
                        // Each call returns how many bindings it updated; an exception from either
                        // ends the branch with 13, and if the SNI pass throws, the IP pass is not
                        // attempted.
                        int updatedSNI = CertificateBindingUtilities.DisableSNIClientCertificateVerification(cmd["/verbose"].IsSet);
                        int updatedIP = CertificateBindingUtilities.DisableIPClientCertificateVerification(cmd["/verbose"].IsSet);

                        if (updatedSNI == 0 && updatedIP == 0)
                        {
                            Console.WriteLine("Finished disabling client certificate requirements. No bindings were updated.");
                        }
                        else
                        {
                            Console.WriteLine("Finished disabling client certificate requirements. {0} IP Address bindings were updated, {1} Server Name Indications were updated.", updatedIP, updatedSNI);
                            // A restart is only advised here; /restart is not read in this branch.
                            Console.WriteLine("Please restart the server for this change to take effect.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("An exception occurred while disabling client certificate requirements: {0}", ex.Message);
                        return 13;
                    }
                }
            }

            // Reached both on success and when the https keyword was absent, so 0 on its own does
            // not mean that an action ran.
            return 0;
        }

        /// <summary>
        /// Treats a certificate as self-signed when the raw encoded subject and issuer names are
        /// byte-for-byte equal; the signature itself is not checked.
        /// </summary>
        private bool IsSelfSigned(X509Certificate2 cert)
        {
            return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
        }

        /// <summary>
        /// Loads the PFX, requires a private key, imports the certificate into a Local Computer
        /// store, then binds each hostname through SNI and the optional IP address, all on the same
        /// port and thumbprint. At the first failing step it prints a message and returns false,
        /// and imports or bindings already made stay in place.
        /// </summary>
        private bool BindCertificateFromFile(string filename, string password, string hostname, string ipaddress, int port, bool? useRootStore, bool verbose = false)
        {
            CertificateStore sc = new CertificateStore();
            X509Certificate2 cert;

            try
            {
                cert = sc.LoadCertificate(filename, password);

                // A PFX without a private key is rejected before anything is imported into a
                // store.
                if (cert.HasPrivateKey == false)
                {
                    Console.WriteLine("The specified PKCS certificate file does not contain Private Key information and cannot be used.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // This particular HResult is read as a password problem: with no password given
                // the user is told one is required, otherwise that the given one is wrong.
                if (ex.HResult == -2147024810)
                {
                    if (password == null) {
                        Console.WriteLine("A password is required for this certificate file. Please try again.");
                    }
                    else {
                        Console.WriteLine("The specified password is incorrect for this certificate file. Please try again.");
                    }
                }
                else {
                    Console.WriteLine("Failed to load the certificate file: " + ex.Message);
                }
                return false;
            }

            // Without /store, a self-signed certificate goes to the personal (My) store and any
            // other certificate to the trusted root store; this choice also sets the StoreName
            // passed to every binding below.
            if (useRootStore.HasValue == false) useRootStore = !IsSelfSigned(cert);

            try
            {
                // add certificate to the relevant store
                if (useRootStore.HasValue && useRootStore.Value)
                    sc.AddToLocalComputerRootStore(cert, true);
                else
                    sc.AddToLocalComputerPersonalStore(cert, true);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to import the loaded certificate into your Certificate Store: " + ex.Message);
                return false;
            }

            // Hostnames are bound before the IP address, so when both are given, a failing
            // hostname ends the method before the IP is bound.
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                // allow for multiple hostnames, including wildcards
                string[] hosts = hostname.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Splitting on semicolons, commas and spaces with empty entries dropped turns
                // "a.example;*.example" into two hosts, each bound on its own.
                foreach (string host in hosts)
                {
                    try
                    {
                        // bind certificate to host:port
                        ServerNameIndication.BindCertificate(host, port, cert.Thumbprint,
                        (useRootStore.HasValue && useRootStore.Value) ? StoreName.Root : StoreName.My,
                        "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);

                        // Wildcard names get an SNI binding but are kept out of the host address
                        // list, so only concrete names such as a.example are appended.
                        if (!host.Contains("*"))
                            configuration.WebHost.AppendHostAddressList(host, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("Failed to bind HTTPS to the specified hostname: [{0}] {1}", ex.HResult, ex.Message));
                        return false;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(ipaddress))
            {
                try
                {
                    // bind certificate to ip:port
                    IPAddressBinding.BindCertificate(ipaddress, port, cert.Thumbprint,
                        (useRootStore.HasValue && useRootStore.Value) ? StoreName.Root : StoreName.My,
                        "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);

                    configuration.WebHost.AppendHostAddressList(ipaddress, true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Failed to bind HTTPS to the specified IP Address: [{0}] {1}", ex.HResult, ex.Message));
                    return false;
                }
            }

            if (verbose)
                Console.WriteLine("Certificate successfully bound.");

            return true;
        }

        private bool BindCertificateFromThumbprint(string thumbprint, string hostname, string ipaddress, int port, bool useRootStore, bool verbose = false)
        {
            // Binds a certificate that is already in a store, found by its thumbprint; nothing is
            // imported. The existence check runs first, and a CryptographicException from it is
            // reported as a load failure.
            CertificateStore sc = new CertificateStore();

            try
            {
                if (!sc.CertificateExistsInStore(thumbprint))
                {
                    Console.WriteLine("A certificate with the specified thumbprint could not be located in the Local Computer Personal Store.");
                    return false;
                }
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                Console.WriteLine("The certificate file could not be loaded: {0}", ex.Message);
                return false;
            }

            if (!string.IsNullOrWhiteSpace(hostname))
            {
                // allow for multiple hostnames, including wildcards
                string[] hosts = hostname.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Host splitting and wildcard handling are the same as in the file-based path;
                // here the error message also names the host that failed.
                foreach (string host in hosts)
                {
                    try
                    {
                        // bind certificate to host:port
                        ServerNameIndication.BindCertificate(host, port, thumbprint,
                        useRootStore ? StoreName.Root : StoreName.My,
                        "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);

                        if (!host.Contains("*"))
                            configuration.WebHost.AppendHostAddressList(host, true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("Failed to bind HTTPS to the hostname '{0}': [{1}] {2}", host, ex.HResult, ex.Message));
                        return false;
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(ipaddress))
            {
                try
                {
                    // bind to ip:port:thumprint
                    IPAddressBinding.BindCertificate(ipaddress, port, thumbprint,
                        useRootStore ? StoreName.Root : StoreName.My,
                        "{4e893f69-206d-49e3-af7e-5813a2cf0281}", true);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Failed to bind HTTPS to the IP Address {0}: [{1}] {2}", ipaddress, ex.HResult, ex.Message));
                    return false;
                }
            }

            if (verbose)
                Console.WriteLine("Certificate successfully bound.");

            return true;
        }

        /// <summary>
        /// Deletes the binding for each listed hostname and then for the IP address at the given
        /// port; no thumbprint is needed, because the bindings are addressed by endpoint alone.
        /// Concrete hostnames are also removed from the host address list.
        /// </summary>
        private bool UnbindCertificate(string hostname, string ipaddress, int port, bool verbose = false)
        {
            if (!string.IsNullOrWhiteSpace(hostname))
            {
                // allow for multiple hostnames, including wildcards
                string[] hosts = hostname.Split(new char[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string host in hosts)
                {
                    try
                    {
                        // remove binding of hostname:port
                        ServerNameIndication.DeleteCertificateBinding(host, port);

                        if (!host.Contains("*"))
                            configuration.WebHost.RemoveHostAddressFromList(host);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(string.Format("Failed to unbind HTTPS from the hostname '{0}': [{1}] {2}", host, ex.HResult, ex.Message));
                        return false;
                    }
                }
            }

            // As in the bind helpers, a failing hostname returns before the IP binding is removed.
            if (!string.IsNullOrWhiteSpace(ipaddress))
            {
                try
                {
                    // remove binding of ip:port
                    IPAddressBinding.DeleteCertificateBinding(ipaddress, port);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(string.Format("Failed to unbind HTTPS from the IP Address {0}: [{1}] {2}", ipaddress, ex.HResult, ex.Message));
                    return false;
                }
            }

            if (verbose)
                Console.WriteLine("Certificate successfully unbound.");

            return true;
        }
    }
}
