/*
 * Runs a console tool that reads the Active Directory structure once and writes it to the
 * database, returning exit code 1 on a reported error and 0 otherwise. Main parses switches, may
 * ask for confirmation, stores optional credentials in static fields, then starts a
 * BackgroundWorker and polls until it finishes. The worker scans the directory, checks the root
 * container, updates the database and reports each stage as a status code. Those reports go
 * through ProgressChanged, which prints messages and sets the exit code.
 */
using zentenix.activedirectory;
using zentenix.activedirectory.Containers;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;
using zentenix.log;
using System;
using System.ComponentModel;
using System.Threading;

namespace adstructupdate
{
    class Program
    {
        private static BackgroundWorker _worker;
        private static string _username;
        private static string _password;
        /// <summary>
        /// Stays 0 unless ProgressChanged receives STATUS_ERROR with a string message, so help, a
        /// declined prompt and a successful run all return 0.
        /// </summary>
        private static int _exitCode = 0;

        /// <summary>
        /// These status codes are sent as ProgressPercentage values, not real percentages, and
        /// ProgressChanged matches them exactly.
        /// </summary>
        private const int STATUS_READING_AD_STRUCTURE = 1;
        private const int STATUS_UPDATING_DB = 2;
        private const int STATUS_FINISHED = 3;
        private const int STATUS_ERROR = 100;

        static int Main(string[] args)
        {
            Log.Initialize("OVERLAPS", "overlaps.log");
            Log.Write("Logging enabled.");
            Log.Flush();

            ServiceUtil.Initialise();

            Console.WriteLine("OVERLAPS Manual Active Directory Structure Update Tool");
            Console.WriteLine("------------------------------------------------------");

            zentenix.system.Windows.CmdLine.OutputCopyright(2021);
            Console.WriteLine(" ");

            zentenix.system.Windows.CmdLine cmdLine = new zentenix.system.Windows.CmdLine();
            cmdLine.AddSwitch("/y", "--confirm");
            cmdLine.AddSwitch("/?", "--help");
            // Both parameters take a value. With null they have no default, so Main reads them
            // only when they are given on the command line.
            cmdLine.AddParam("/u", null, "--username");
            cmdLine.AddParam("/p", null, "--password");
            cmdLine.Parse(args);

            if (cmdLine["/?"].IsSet)
            {
                ShowHelp();
                Log.Flush();

                return 0;
            }

            // Passing /y skips the prompt. Without /y, any key other than Y exits with code 0
            // before any directory work starts.
            if (!cmdLine["/y"].IsSet && !ShowConfirmation())
            {
                Log.Flush();
                return 0;
            }

            // Credentials are stored only when both /u and /p are given. If only one is given, it
            // is ignored and DoWork keeps the configured query credentials.
            if (cmdLine["/u"].IsSet && cmdLine["/p"].IsSet)
            {
                _username = cmdLine["/u"].Value;
                _password = cmdLine["/p"].Value;
            }

            Console.WriteLine(" ");

            _worker = new BackgroundWorker();
            _worker.WorkerReportsProgress = true;
            _worker.ProgressChanged += _worker_ProgressChanged;
            _worker.DoWork += _worker_DoWork;
            // The context must be set before RunWorkerAsync, because BackgroundWorker captures the
            // current context there. With the inline context, each ReportProgress runs
            // ProgressChanged before it returns, so messages print in order. It also means
            // _exitCode is already written when the loop below sees IsBusy turn false.
            SynchronizationContext.SetSynchronizationContext(new InlineSynchronizationContext());
            _worker.RunWorkerAsync();

            // Polling keeps Main alive until DoWork returns. The inline synchronization context
            // runs ProgressChanged on the worker thread, so it can overlap these dots.
            while (_worker.IsBusy)
            {
                Console.Write(".");
                Thread.Sleep(500);
            }

            Log.Flush();
            return _exitCode;
        }

        private static void _worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == STATUS_READING_AD_STRUCTURE)
            {
                Console.WriteLine("");
                Console.Write("Scanning Active Directory for its structure information.");
            }
            else if (e.ProgressPercentage == STATUS_UPDATING_DB)
            {
                Console.WriteLine("");
                Console.Write("Updating database.");
            }
            else if (e.ProgressPercentage == STATUS_FINISHED)
            {
                Console.WriteLine("");
                Console.WriteLine("Process completed.");
            }
            else if (e.ProgressPercentage == STATUS_ERROR)
            {
                // An error report without a string state prints nothing and leaves the exit code
                // at 0.
                if (e.UserState != null && e.UserState is string)
                {
                    Console.WriteLine("");
                    Console.WriteLine(e.UserState as string);
                    _exitCode = 1;
                }
            }
        }

        private static void _worker_DoWork(object sender, DoWorkEventArgs e)
        {
            _worker.ReportProgress(STATUS_READING_AD_STRUCTURE);

            // The token from this source is passed to both the scan and the database update. An
            // OperationCanceledException from the scan ends up in the first catch below.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            DomainContainer structure = null;
            try
            {
                DomainQueryConfig queryConfig = zentenix.lapsui.configuration.ActiveDirectory.DomainComputerQueryConfig(false);
                // Both values must be non-blank before they replace the credentials in the
                // configured query, so blank values given with /u and /p still use the configured
                // ones.
                if (!String.IsNullOrWhiteSpace(_username) && !String.IsNullOrWhiteSpace(_password))
                {
                    queryConfig.Username = _username;
                    queryConfig.Password = _password;
                }

                structure = DomainContainer.GetActiveDirectoryStructure(queryConfig, cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                Log.Write("The manual Active Directory structure scan was stopped before it could be completed.", LogCat.WARNING);
                _worker.ReportProgress(STATUS_ERROR, "The process was stopped before it could be completed.");
                return;
            }
            catch (Exception ex)
            {
                Log.WriteException("An exception occurred during a manual scan of Active Directory.", ex);
                _worker.ReportProgress(STATUS_ERROR, "An error occured: " + ex.Message + ". See the overlaps.log file for more information.");
                return;
            }

            // The root must be non-null and have a non-blank Name and GUID before the database is
            // touched. The first failed check reports an error and returns without updating
            // anything.
            if (structure == null)
            {
                Log.Write("Failed to get root Active Directory object.", LogCat.ERROR);
                _worker.ReportProgress(STATUS_ERROR, "Failed to get root Active Directory object.");
                return;
            }

            if (String.IsNullOrWhiteSpace(structure.Name))
            {
                Log.Write("Root container is un-named.", LogCat.ERROR);
                _worker.ReportProgress(STATUS_ERROR, "The Root container is un-named.");
                return;
            }

            if (String.IsNullOrWhiteSpace(structure.GUID))
            {
                Log.Write("Failed to read the root container's GUID.", LogCat.ERROR);
                _worker.ReportProgress(STATUS_ERROR, "Failed to read the root container's GUID.");
                return;
            }

            _worker.ReportProgress(STATUS_UPDATING_DB);

            if (zentenix.lapsui.db.LAPSDB.ActiveDirectory.ADContainerUpdateNT.UpdateStructure(structure, cancellationTokenSource.Token))
            {
                _worker.ReportProgress(STATUS_FINISHED);
            }
            else
            {
                _worker.ReportProgress(STATUS_ERROR, "The database failed to update! Check the overlaps.log file for more information.");
            }

            // This runs after both a successful and a failed database update, but not after any of
            // the earlier returns.
            zentenix.lapsui.configuration.ActiveDirectory.LastUpdate = DateTime.Now;
            Log.Write("Finished manual refresh of the Active Directory structure.", LogCat.WARNING);
        }

        /// <summary>
        /// Post runs the callback at once on the calling thread instead of queuing it. For the
        /// worker, that means progress and completion callbacks run on the worker thread itself.
        /// </summary>
        private sealed class InlineSynchronizationContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        private static bool ShowConfirmation()
        {
            Console.WriteLine("This tool is designed for use only where the normal internal AD structure update cannot be used.");
            Console.WriteLine(" ");
            Console.WriteLine("Are you sure you want to run this now? [y]");

            // ReadKey waits for one key and echoes it. Only the Y key, in either case, counts as
            // consent.
            if (Console.ReadKey().Key != ConsoleKey.Y)
            {
                return false;
            }

            return true;
        }

        private static void ShowHelp()
        {
            // The help text lists /y, /u and /p but not /? or the long forms registered in Main.
            Console.WriteLine("This tool is designed for use only where the normal internal AD structure update cannot be used.");
            Console.WriteLine(" ");
            Console.WriteLine("Optional Parameters:");
            Console.WriteLine("  /y - Skip confirmation");
            Console.WriteLine("  /u - Username to connect to Active Directory with");
            Console.WriteLine("  /p - Password (required if a username is specified)");
        }
    }
}
