/*
 * Runs a command-line configuration tool. It sets up logging and a process-wide crash handler,
 * then registers general switches and each module's switches on one shared CmdLine parser before
 * parsing the arguments. If no switch is set, or only /help, it prints the list of modes and
 * returns. Otherwise each of the five modules' ProcessModule is called in turn on the same parser,
 * and the sum of their results becomes the process exit code. Exceptions end the process with code
 * 1000 or 1001.
 */
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using zentenix.system.Windows;
using zentenix.http;
using olconfig.Modules;
using System;
using System.Linq;

namespace olconfig
{
    class Program
    {
        static void Main(string[] args)
        {
            Log.Initialize("OVERLAPS", "olconfig.log");
            Log.SetLogLevel(LogCat.INFORMATION | LogCat.ERROR);
            Log.Flush();

            // Subscribing this early means exceptions thrown outside the try block below are still
            // logged and end the process with code 1001.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            ServiceUtil.Initialise();

            if (args == null)
            {
                Log.Write("Running olconfig.exe.", LogCat.INFORMATION);
            }
            else
            {
                Log.Write("Running olconfig.exe {0}.", LogCat.INFORMATION, string.Join(" ", args));
            }

            Console.WriteLine("OVERLAPS Configuration Tool");
            Console.WriteLine("Copyright ©2020-2021 Fabrikam Group");
            Console.WriteLine("----------------------------------");
            Console.WriteLine(" ");

            CmdLine cmdline = new CmdLine();
            cmdline.AddSwitch("/help", "/?");
            cmdline.AddSwitch("/verbose", null);

            // Setup switches for all the modules.
            ModUserManage moduser = new ModUserManage();
            // Each module must add its switches before Parse runs, so that the parsed cmdline
            // holds every module's settings when ProcessModule is called.
            moduser.AddCmdLineParams(cmdline);

            ModHTTPSManage modhttps = new ModHTTPSManage();
            modhttps.AddCmdLineParams(cmdline);

            ModSPNManage modspn = new ModSPNManage();
            modspn.AddCmdLineParams(cmdline);

            ModSelfServiceManage modself = new ModSelfServiceManage();
            modself.AddCmdLineParams(cmdline);

            ModLicence modlicence = new ModLicence();
            modlicence.AddCmdLineParams(cmdline);

            cmdline.Parse(args);

            // If /help is set together with any other switch, this test fails and control passes
            // on to the modules.
            if (cmdline.CountSet == 0 || (cmdline.CountSet == 1 && cmdline["/help"].IsSet))
            {
                Console.WriteLine("Modes: ");
                Console.WriteLine("  olconfig.exe user [options]     - Add/Modify OVERLAPS users");
                Console.WriteLine("  olconfig.exe selfservice [options]     - Add/Remove Self-Service computers");
                Console.WriteLine("  olconfig.exe https [options]    - Configure SSL/TLS encryption to OVERLAPS");
                Console.WriteLine("  olconfig.exe security [options] - Setup Kerberos encryption for OVERLAPS authentication");
                Console.WriteLine("  olconfig.exe licence [options] - Licence Options");
                Console.WriteLine(" ");
                Console.WriteLine("Use \"olconfig.exe [mode] /help\" for more information on each mode.");
                return;
            }
            try
            {
                // The module results are added together; for example, results of 0, 2, 0, 0 and 1
                // give exit code 3.
                Environment.Exit(0
                    + moduser.ProcessModule(cmdline)
                    + modhttps.ProcessModule(cmdline)
                    + modspn.ProcessModule(cmdline)
                    + modself.ProcessModule(cmdline)
                        + modlicence.ProcessModule(cmdline)
                );
            }
            catch (Exception e)
            {
                // The full exception goes to olconfig.log, which the console message below refers
                // the user to.
                Log.WriteException("An unhandled exception occurred.", e);
                Console.WriteLine("The process was interrupted. Please see the olconfig.log file for more information.");
                Environment.Exit(1000);
            }
            finally
            {
                Log.Flush();
            }
        }

		private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
            Log.WriteException("An unhandled exception occurred.", (Exception)e.ExceptionObject);
            Console.WriteLine("An unhandled exception occurred: " + (e.ExceptionObject as Exception).Message);
            // Flushing before Environment.Exit makes sure the logged exception is written before
            // the process ends.
            Log.Flush();
            Environment.Exit(1001);
        }
	}
}
