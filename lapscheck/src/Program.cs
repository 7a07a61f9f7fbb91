/*
 * Prints a banner, takes a distinguished name and optional credentials from the arguments and
 * passes them to ADDE.Test, then prints one verdict line.
 */
using System;
using lapscheck.Tests;

namespace lapscheck
{
    class Program
    {
        /// <summary>
        /// Returns 0 when every check passed and 1 when one failed or the arguments are missing.
        /// </summary>
        static int Main(string[] args)
        {
            Console.WriteLine("LAPS Active Directory Check Tool");
            Console.WriteLine("--------------------------------");
            Console.WriteLine(" ");

            if (args == null || args.Length == 0)
            {
                Console.WriteLine("Usage: lapscheck.exe <distinguishedName> [username password]");
                Console.WriteLine("  e.g. lapscheck.exe \"CN=PC01,OU=Workstations,DC=mynetwork,DC=com\"");
                return 1;
            }

            // The password is read only from the third argument, so giving just a username passes
            // a null password along with it.
            string username = args.Length > 1 ? args[1] : null;
            string password = args.Length > 2 ? args[2] : null;

            bool success = ADDE.Test(args[0], username, password);

            Output.WriteLine(" ");
            Output.WriteLine(success ? "All checks passed." : "Checks failed.");
            return success ? 0 : 1;
        }
    }
}
