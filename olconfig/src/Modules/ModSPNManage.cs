/*
 * Handles the "security" command, which reports, registers or removes Kerberos service principal
 * names for HTTP and HTTPS through a ServicePrincipalName object. AddCmdLineParams must run on the
 * CmdLine before ProcessModule reads it. ProcessModule picks one action in a fixed order and fills
 * a host name and a service account from defaults or options. It then calls the matching
 * ServicePrincipalName methods once per chosen protocol and turns their results into console text
 * and an exit code. It returns 0 unless an enable or disable attempt fails, which gives 30 or 31.
 */
using System;
using zentenix.log;
using zentenix.system;
using zentenix.system.Network;
using zentenix.system.Windows;

namespace olconfig.Modules
{
    class ModSPNManage : IConfigModule
    {
        public void AddCmdLineParams(CmdLine cmd)
        {
            cmd.AddSwitch("security");
            cmd.AddParam("/enablekrb");
            cmd.AddParam("/disablekrb");
            cmd.AddParam("/url");
            cmd.AddParam("/account");
            cmd.AddSwitch("/krbstatus");
            // Both action values are asked for in lower case, and the comparisons below also call
            // ToLowerInvariant, so "HTTPS" and "https" pick the same branch.
            cmd["/enablekrb"].LowerCaseValue = true;
            cmd["/disablekrb"].LowerCaseValue = true;
        }

        private void ShowHelp()
        {
            Console.WriteLine("security /krbstatus                    - Show the current Kerberos SPN status");
            Console.WriteLine("security /enablekrb [http|https|both]  - Enable Kerberos encryption on Windows Authentication");
            Console.WriteLine("security /disablekrb [http|https|both] - Disable Kerberos encryption for Windows Authentication");

            Console.WriteLine(" ");
            Console.WriteLine("Optional Parameters:");
            Console.WriteLine("/url <hostname/address>                - The hostname or address of the server (defaults to the hostname).");
            Console.WriteLine("/account <account>                     - The service account OVERLAPS runs as (defaults to LOCAL SYSTEM)");
        }

        /// <summary>
        /// Acts only when the "security" switch is set and otherwise returns 0 at once. Branch
        /// order decides which action wins: help, then /krbstatus, /enablekrb and /disablekrb.
        /// Passing both /enablekrb and /disablekrb therefore runs only the enable branch, and
        /// "security" with no action shows help and returns 0.
        /// </summary>
        public int ProcessModule(CmdLine cmd)
        {
            if (cmd["security"].IsSet)
            {
                ServicePrincipalName spn = new ServicePrincipalName();
                // Verbose is set before any call on spn, so every later status, register or
                // unregister call sees it.
                if (cmd["/verbose"].IsSet)
                {
                    spn.Verbose = true;
                }

                if (cmd["/help"].IsSet || cmd["/?"].IsSet)
                {
                    ShowHelp();
                }
                else if (cmd["/krbstatus"].IsSet)
                {
                    // The defaults are the local machine name as host and the local system
                    // account. /url and /account replace them when given, and each action branch
                    // repeats the same defaults.
                    string url = System.Environment.MachineName;
                    string account = "NT AUTHORITY\\SYSTEM";

                    if (cmd["/url"].IsSet)
                    {
                        url = cmd["/url"].Value;
                    }

                    if (cmd["/account"].IsSet)
                    {
                        account = cmd["/account"].Value;
                    }

                    bool isHttp, isHttps;
                    // GetKerberosStatus fills both flags through out parameters, and each flag is
                    // printed on its own line as ENABLED or DISABLED.
                    spn.GetKerberosStatus(account, url, out isHttp, out isHttps);

                    Console.WriteLine("Kerberos over HTTP is:  {0}", isHttp ? "ENABLED" : "DISABLED");
                    Console.WriteLine("Kerberos over HTTPS is: {0}", isHttps ? "ENABLED" : "DISABLED");
                }
                else if (cmd["/enablekrb"].IsSet)
                {
                    // Maps the value to protocols: "http" sets only http, "https" only https, and
                    // "both" sets both. Any other value, such as "ftp", leaves both false, so no
                    // SPN is touched, success stays true and 0 is returned.
                    bool http = false;
                    bool https = false;
                    if (cmd["/enablekrb"].Value.ToLowerInvariant() == "http")
                    {
                        http = true;
                    }
                    else if (cmd["/enablekrb"].Value.ToLowerInvariant() == "https")
                    {
                        https = true;
                    }
                    else if (cmd["/enablekrb"].Value.ToLowerInvariant() == "both")
                    {
                        http = true;
                        https = true;
                    }

                    string url = System.Environment.MachineName;
                    string account = "NT AUTHORITY\\SYSTEM";

                    if (cmd["/url"].IsSet)
                    {
                        url = cmd["/url"].Value;
                    }

                    if (cmd["/account"].IsSet)
                    {
                        account = cmd["/account"].Value;
                    }

                    // success starts true and is cleared by any attempt that returns false or
                    // throws. The HTTPS attempt runs even when the HTTP one failed, so with "both"
                    // each protocol reports its own result before the exit code is chosen.
                    bool success = true;

                    if (http)
                    {
                        // Console.Write leaves the line open, so a failure or exception message
                        // printed next lands after the progress text.
                        Console.Write("Registering HTTP SPN... ");
                        try
                        {
                            if (!spn.RegisterKerberosOverHTTP(url, account))
                            {
                                Console.WriteLine("Kerberos could not be enabled for HTTP connections.");
                                success = false;
                            }
                        }
                        catch(ApplicationException ex)
                        {
                            // An ApplicationException's message is printed as it stands, while any
                            // other exception gets an "An error occurred: " prefix. The narrower
                            // catch must come first for this split to apply.
                            Console.WriteLine(ex.Message);
                            success = false;
                        }
                        catch(Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            success = false;
                        }
                    }

                    if (https)
                    {
                        Console.Write("Registering HTTPS SPN... ");
                        try
                        {
                            if (!spn.RegisterKerberosOverHTTPS(url, account))
                            {
                                Console.WriteLine("Kerberos could not be enabled for HTTPS connections.");
                                success = false;
                            }
                            
                        }
                        catch (ApplicationException ex)
                        {
                            Console.WriteLine(ex.Message);
                            success = false;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            success = false;
                        }
                    }

                    if(!success)
                    {
                        // A failure of either protocol while enabling ends the command with exit
                        // code 30.
                        return 30;
                    }

                }
                else if (cmd["/disablekrb"].IsSet)
                {
                    bool http = false;
                    bool https = false;
                    if (cmd["/disablekrb"].Value.ToLowerInvariant() == "http")
                    {
                        http = true;
                    }
                    else if (cmd["/disablekrb"].Value.ToLowerInvariant() == "https")
                    {
                        https = true;
                    }
                    else if (cmd["/disablekrb"].Value.ToLowerInvariant() == "both")
                    {
                        http = true;
                        https = true;
                    }

                    string url = System.Environment.MachineName;
                    string account = "NT AUTHORITY\\SYSTEM";

                    if (cmd["/url"].IsSet)
                    {
                        url = cmd["/url"].Value;
                    }

                    if (cmd["/account"].IsSet)
                    {
                        account = cmd["/account"].Value;
                    }

                    bool success = true;

                    if (http)
                    {
                        // The progress text stays on an open line that "Success." or an error
                        // message completes.
                        Console.Write("Unregistering HTTP SPN... ");
                        try
                        {
                            if (!spn.UnregisterKerberosOverHTTP(url, account))
                            {
                                Console.WriteLine("Kerberos could not be enabled for HTTP connections.");
                                success = false;
                            }
                            else
                            {
                                Console.WriteLine("Success.");
                            }
                        }
                        catch (ApplicationException ex)
                        {
                            Console.WriteLine(ex.Message);
                            success = false;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            success = false;
                        }

                    }

                    if (https)
                    {
                        Console.Write("Unregistering HTTPS SPN... ");
                        try
                        {
                            if (!spn.UnregisterKerberosOverHTTPS(url, account))
                            {
                                Console.WriteLine("Kerberos could not be enabled for HTTPS connections.");
                                success = false;
                            }
                            else
                            {
                                Console.WriteLine("Success.");
                            }
                        }
                        catch (ApplicationException ex)
                        {
                            Console.WriteLine(ex.Message);
                            success = false;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("An error occurred: " + ex.Message);
                            success = false;
                        }
                    }

                    if (!success)
                    {
                        // A failure of either protocol while disabling ends the command with exit
                        // code 31.
                        return 31;
                    }

                }
                else
                {
                    // "security" with none of the action switches falls through to help and
                    // returns 0.
                    ShowHelp();
                }
            }

            return 0;
        }
    }
}
