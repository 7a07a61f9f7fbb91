/*
 * Manages Kerberos service principal names of the form HTTP/host and HTTPS/host by running
 * setspn.exe through the inherited command-line runner. Each public method first passes the
 * account through validateServiceAccount, which maps local-system spellings to the machine account
 * and strips unexpected characters; the register and unregister methods also strip the host name
 * before formatting both into the command line. The status check lists the account's SPNs and
 * compares each output line. Register and unregister calls return true only for exit code zero;
 * registration additionally turns two known setspn messages into exceptions. The inherited Verbose
 * and ConsoleOutput settings decide whether failed output is logged and echoed.
 */
using System;
using zentenix.log;
using zentenix.system.ExtensionMethods;

namespace zentenix.system.Network
{
    public class ServicePrincipalName : CommandLineInterface
    {
        /// <summary>
        /// Blank input and the exact spellings listed map to the computer account; for example,
        /// machine WEB01 gives WEB01$. The comparison is case-sensitive, so "localsystem" is kept
        /// as given.
        /// </summary>
        private String validateServiceAccount(String serviceAccount)
        {
            if (String.IsNullOrWhiteSpace(serviceAccount) ||
                serviceAccount == "NT AUTHORITY\\SYSTEM" ||
                serviceAccount == "LocalSystem" ||
                serviceAccount == "Local System" ||
                serviceAccount == "System")
            {
                serviceAccount = string.Format("{0}$", Environment.MachineName);
            }
            // Removes every run of characters other than word characters, dot, backslash, @, $ and
            // hyphen. For example, "DOMAIN\svc web" becomes "DOMAIN\svcweb", which keeps spaces
            // and quotes out of the setspn argument.
            serviceAccount = System.Text.RegularExpressions.Regex.Replace(serviceAccount, "([^\\w.\\\\@$-]+)", String.Empty);
            return serviceAccount;
        }

        /// <summary>
        /// Gets the Kerberos setup for the local machine and specified service account.
        /// </summary>
        /// <param name="serviceAccount"></param>
        /// <param name="hostName"></param>
        public void GetKerberosStatus(String serviceAccount, String hostName, out bool http, out bool https)
        {
            // Both flags start false, so a failed run or empty output reads as no SPN registered.
            http = false;
            https = false;
            serviceAccount = validateServiceAccount(serviceAccount);
            // setspn.exe is taken from the SystemX86 folder, and -L lists the SPNs registered on
            // the account.
            CLIOutput output = RunCommandLine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "setspn.exe"),
                string.Format("-L {0}", serviceAccount));
            // Lines are only inspected when the runner reports Success, unlike the register and
            // unregister methods, which look only at the exit code.
            if (output.Result == CLIResult.Success && output.Lines != null && output.Lines.Count > 0)
            {
                foreach (string line in output.Lines)
                {
                    // Each trimmed line must equal the SPN exactly, ignoring case, so HTTP/web01
                    // matches HTTP/WEB01 but HTTP/web01.corp.local does not. A null hostName
                    // throws here once any line is read.
                    if (line.ToUpperInvariant().Trim() == string.Format("HTTP/{0}", hostName.ToUpperInvariant()))
                    {
                        http = true;
                    }
                    if (line.ToUpperInvariant().Trim() == string.Format("HTTPS/{0}", hostName.ToUpperInvariant()))
                    {
                        https = true;
                    }
                }
            }
        }

        public bool RegisterKerberosOverHTTP(String hostname, string serviceAccount)
        {
            serviceAccount = validateServiceAccount(serviceAccount);
            // Null becomes empty, and characters outside the allowed set are removed, so "web 01"
            // becomes "web01".
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname ?? String.Empty, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);
            CLIOutput output = RunCommandLine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "setspn.exe"),
                string.Format("-A HTTP/{0} {1}", hostname, serviceAccount));
            // Success is judged only by exit code zero; the runner's Result is not consulted.
            if (output.ExitCode == 0)
            {
                return true;
            }
            else
            {
                // Known setspn messages are found by case-insensitive substring search, logged,
                // and thrown as exceptions. Any other failure falls through to return false.
                if (output.Lines != null && output.Lines.Count > 0)
                {
                    foreach (var line in output.Lines)
                    {
                        if (line.ToUpperInvariant().Contains("DUPLICATE SPN FOUND"))
                        {
                            log.Log.Write("An SPN for Kerberos over HTTP on this server already exists.", LogCat.Warning);
                            throw new ApplicationException("An SPN for Kerberos over HTTP on this server already exists.");
                        }
                        if (line.ToUpperInvariant().Contains("UNABLE TO LOCATE ACCOUNT"))
                        {
                            log.Log.Write("The specified Service Account '{0}' could not be found.", LogCat.Warning, serviceAccount);
                            throw new ApplicationException("The specified Service Account '" + serviceAccount + "' could not be found.");
                        }
                    }
                }
                // Output is written only on failure and only in verbose mode; echoing it to the
                // console also needs ConsoleOutput.
                if (this.Verbose)
                {
                    output.OutputToLog();
                    if (this.ConsoleOutput) output.OutputToConsole();
                }
            }
            return false;
        }

        public bool RegisterKerberosOverHTTPS(String hostname, String serviceAccount)
        {
            // Same flow as RegisterKerberosOverHTTP but with the HTTPS/ prefix. Duplicate and
            // missing-account messages throw, and other failures return false.
            serviceAccount = validateServiceAccount(serviceAccount);
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname ?? String.Empty, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);
            CLIOutput output = RunCommandLine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "setspn.exe"),
                string.Format("-A HTTPS/{0} {1}", hostname, serviceAccount));
            if (output.ExitCode == 0)
            {
                return true;
            }
            else
            {
                if (output.Lines != null && output.Lines.Count > 0)
                {
                    foreach (var line in output.Lines)
                    {
                        if (line.ToUpperInvariant().Contains("DUPLICATE SPN FOUND"))
                        {
                            log.Log.Write("An SPN for Kerberos over HTTPS on this server already exists.", LogCat.Warning);
                            throw new ApplicationException("An SPN for Kerberos over HTTPS on this server already exists.");
                        }
                        if (line.ToUpperInvariant().Contains("UNABLE TO LOCATE ACCOUNT"))
                        {
                            log.Log.Write("The specified Service Account '{0}' could not be found.", LogCat.Warning, serviceAccount);
                            throw new ApplicationException("The specified Service Account '" + serviceAccount + "' could not be found.");
                        }
                    }
                }
                if (this.Verbose)
                {
                    output.OutputToLog();
                    if (this.ConsoleOutput) output.OutputToConsole();
                }
            }
            return false;
        }

        /// <summary>
        /// Runs setspn -D for the HTTP/host SPN on the account. Unlike registration, no output text
        /// is inspected, so every non-zero exit code simply returns false.
        /// </summary>
        public bool UnregisterKerberosOverHTTP(String hostname, String serviceAccount)
        {
            serviceAccount = validateServiceAccount(serviceAccount);
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname ?? String.Empty, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);
            CLIOutput output = RunCommandLine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "setspn.exe"),
                string.Format("-D HTTP/{0} {1}", hostname, serviceAccount));
            if (output.ExitCode == 0)
            {
                return true;
            }
            else
            {
                if (this.Verbose)
                {
                    output.OutputToLog();
                    if (this.ConsoleOutput) output.OutputToConsole();
                }
            }
            return false;
        }

        /// <summary>
        /// HTTPS/ counterpart of UnregisterKerberosOverHTTP, with the same exit-code-only result.
        /// </summary>
        public bool UnregisterKerberosOverHTTPS(String hostname, String serviceAccount)
        {
            serviceAccount = validateServiceAccount(serviceAccount);
            hostname = System.Text.RegularExpressions.Regex.Replace(hostname ?? String.Empty, "([^a-zA-Z0-9-._~:/?#\\[\\]@!$&'()*+,;%=]+)", String.Empty);
            CLIOutput output = RunCommandLine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.SystemX86), "setspn.exe"),
                string.Format("-D HTTPS/{0} {1}", hostname, serviceAccount));
            if (output.ExitCode == 0)
            {
                return true;
            }
            else
            {
                if (this.Verbose)
                {
                    output.OutputToLog();
                    if (this.ConsoleOutput) output.OutputToConsole();
                }
            }
            return false;
        }
    }
}
