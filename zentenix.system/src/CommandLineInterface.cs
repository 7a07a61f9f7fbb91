/*
 * Runs an external program without a window, captures its standard output, and returns a CLIOutput
 * holding the split lines, the exit code and a CLIResult summary. Derived classes call the
 * protected RunCommandLine, and the returned object can then be echoed to the console or written
 * to the log. Failures inside the launch, including exceptions, become result values instead of
 * propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using zentenix.log;
using zentenix.system.ExtensionMethods;

namespace zentenix.system
{
    /// <summary>
    /// Represents the (overall) result of a command-line interface operation.
    /// </summary>
    public enum CLIResult : int
    {
        /// <summary>
        /// Members number from zero in declaration order, so NoOutput is 0, Success 1 and Exception
        /// 5, and the int base lets a value be cast directly.
        /// </summary>
        NoOutput = 0,
        Success,
        FailedToLaunch,
        NonExistentCommand,
        NonExecutableFile,
        Exception
    }

    /// <summary>
    /// Data structure to represent the result of a command-line operation which can be used by derived classes.
    /// </summary>
    public class CLIOutput
    {
        public int ExitCode;
        /// <summary>
        /// Created empty so callers can append to it and enumerate it without a null check.
        /// </summary>
        public List<string> Lines = new List<string>();
        public CLIResult Result = CLIResult.NoOutput;

        public void OutputToConsole()
        {
            Console.WriteLine(Result.ToString());
            foreach (string s in Lines)
            {
                Console.WriteLine(s);
            }
        }

        public void OutputToLog()
        {
            Log.Write("CLIOutput:");
            Log.Write("   Result: {0}", LogCat.Info, Result.ToString());
            foreach (string s in Lines)
            {
                Log.Write("   {0}", LogCat.Info, s);
            }
        }
    }

    /// <summary>
    /// Represents a command line interface.  Derive from this class to create actual implementations.  This provides a
    /// number of useful functions.
    /// </summary>
    public class CommandLineInterface
    {
        public bool Verbose = false;
        public bool ConsoleOutput = false;

         #region Protected Members

        /// <summary>
        /// Runs the given command line.
        /// </summary>
        /// <param name="commandLine">Command line to run.</param>
        /// <param name="arguments">Arguments to pass to command line.</param>
        /// <returns>CLIOutput object representing results.</returns>
        protected CLIOutput RunCommandLine(string commandLine, string arguments)
        {
            // Starts as NoOutput with an empty line list, and each outcome below overwrites
            // Result.
            CLIOutput co = new CLIOutput();

            // Both the command and its arguments go through SanitizeString before they are logged
            // or launched, so the logged text is what actually runs.
            commandLine = commandLine.SanitizeString(system.ExtensionMethods.FilterFlags.StripHigh |
                                                     system.ExtensionMethods.FilterFlags.StripLowStrict);

            arguments = arguments.SanitizeString(system.ExtensionMethods.FilterFlags.StripHigh |
                                                    system.ExtensionMethods.FilterFlags.StripLowStrict);

            Log.Write("Running command line: {0} {1}", LogCat.Success, commandLine, arguments);
            
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName               = commandLine;
                    p.StartInfo.Arguments              = arguments;
                    // Shell execution must be off for standard output redirection to be allowed,
                    // and standard error is not captured.
                    p.StartInfo.UseShellExecute        = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.CreateNoWindow         = true;
                    p.StartInfo.WindowStyle            = ProcessWindowStyle.Hidden;

                    if (p.Start())
                    {
                        // Output is read to the end before waiting for exit, so the child can't
                        // stall on a full output pipe while this call waits for it to finish.
                        string output = p.StandardOutput.ReadToEnd();
                        p.WaitForExit();

                        if (String.IsNullOrWhiteSpace(output))
                        {
                            co.Result = CLIResult.NoOutput;
                        }
                        else
                        {
                            // Splitting on CR and LF separately and removing empty entries turns
                            // "a\r\n\r\nb" into just "a" and "b", so blank lines are dropped.
                            co.Lines.AddRange(output.Split(new string[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                            // Success means the program produced output, not that it succeeded,
                            // and a nonzero ExitCode can come with it.
                            co.Result = CLIResult.Success;
                        }

                        // Recorded in both output cases, so a silent program still reports its
                        // exit code.
                        co.ExitCode = p.ExitCode;
                    }
                    else
                    {
                        co.Result = CLIResult.FailedToLaunch;
                    }
                }
            }
            catch (Exception ex)
            {
                co.Result = CLIResult.Exception;
                // The exception message is appended to Lines, and ExitCode stays at its default of
                // zero.
                co.Lines.Add(ex.Message);
                Log.WriteException("Exception in CLI.", ex);
            }

            return co;
        }

        #endregion
    }

    internal class DummyReferences
    {
        public void DummyMethod()
        {
        }
    }
}
