/*
 * Adds a licence command that, given /refresh with a customer reference number and an API key,
 * asks LicenceUtilities to refresh the licence after an optional y/n confirmation.
 * AddCmdLineParams registers the keyword and its options, and ProcessModule reads them; the value
 * of the licence parameter carries the sub-command, such as /refresh or /help. Any other
 * combination prints the usage text and returns 0.
 */
using System;
using zentenix.lapsui.service.Utilities;
using zentenix.system.Windows;

namespace olconfig.Modules
{
    class ModLicence : IConfigModule
    {
        /// <summary>
        /// /crn and /key also accept --crn and --key, and /s can be given as --silent to skip the
        /// confirmation prompt.
        /// </summary>
        public void AddCmdLineParams(CmdLine cmd)
        {
            cmd.AddParam("licence");
            cmd.AddParam("/crn", altKey: "--crn");
            cmd.AddParam("/key", altKey: "--key");
            cmd.AddSwitch("/s", "--silent");
        }

        private void LicenceHelp()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("------");
            Console.WriteLine("licence /refresh /crn [unique customer reference] /key [api key]");
        }

        public int ProcessModule(CmdLine cmd)
        {
            if (cmd["licence"].IsSet)
            {
                if (cmd["/help"].IsSet
                || cmd["licence"].Value == "/help"
                || cmd["/?"].IsSet
                || cmd["licence"].Value == "/?")
                {
                    LicenceHelp();
                    return 0;
                }
                else if (cmd["licence"].Value == "/refresh" && cmd["/crn"].IsSet && cmd["/key"].IsSet)
                {
                    // Reached only when all three are present: the /refresh value plus /crn and
                    // /key; if either option is missing, control falls through to help.
                    string crn = cmd["/crn"].Value;
                    string key = cmd["/key"].Value;

                    if (!cmd["/s"].IsSet)
                    {
                        Console.WriteLine("Refresh your licence file with the below parameters?");
                        Console.WriteLine(" ");
                        Console.WriteLine("Customer Reference Number: {0}", crn);
                        Console.WriteLine("API Key: {0}", key);
                        Console.WriteLine(" ");
                        Console.Write("Proceed? [y/n] ");
                        // Any key other than Y cancels and still returns 0, so a declined prompt
                        // gives the same exit code as success.
                        if (Console.ReadKey().Key != ConsoleKey.Y) return 0;
                        Console.WriteLine("");
                    }

                    try
                    {
                        // A false result returns 51 and a thrown exception returns 52, so callers
                        // can tell the two failures apart.
                        bool result = LicenceUtilities.RefreshLicence(crn, key);
                        if (result)
                        {
                            Console.WriteLine("Your licence has been refreshed.");
                            return 0;
                        }
                        else
                        {
                            Console.WriteLine("Your licence could not be refreshed at this time. Please check the OVERLAPS log for more information.");
                            return 51;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Your licence could not be refreshed at this time. The error returned was: {0}. Please check the OVERLAPS log for more information.", ex.Message);
                        return 52;
                    }
                }
                else
                {
                    LicenceHelp();
                    return 0;
                }
            }

            return 0;
        }
    }
}
