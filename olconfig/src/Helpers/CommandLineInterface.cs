/*
 * Runs an external program with arguments, captures its standard output and packs it into a
 * CLIOutput with a CLIResult status. Subclasses call the static helper, and any thrown exception
 * becomes an Exception status carrying the message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace olconfig.Helpers
{
    abstract class CommandLineInterface
    {
        public bool Verbose = false;

        protected static CLIOutput RunCommandLine(string commandLine, string arguments)
        {
            var output = new CLIOutput();

            try
            {
                using (System.Diagnostics.Process process = new System.Diagnostics.Process())
                {
                    process.StartInfo.FileName = commandLine;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    if (process.Start())
                    {
                        // Reads all output before waiting for exit, so the child cannot block on a
                        // full output pipe while this process waits for it.
                        String text = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();
                        if (String.IsNullOrWhiteSpace(text))
                        {
                            output.Result = CLIResult.NoOutput;
                        }
                        else
                        {
                            // Splitting on "\r" and "\n" separately, with empty entries removed,
                            // drops blank lines, so "a\r\n\r\nb" gives two lines.
                            output.Lines.AddRange(text.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries));
                            output.Result = CLIResult.Success;
                        }
                        // ExitCode stays 0 when launch fails or an exception is thrown.
                        output.ExitCode = process.ExitCode;
                    }
                    else
                    {
                        output.Result = CLIResult.FailedToLaunch;
                    }
                }
            }
            catch (Exception e)
            {
                output.Result = CLIResult.Exception;
                output.Lines.Add(e.Message);
            }
            return output;
        }
    }

    /// <summary>
    /// FailedToLaunch is set when Start returns false, and Exception when anything throws.
    /// </summary>
    enum CLIResult
    {
        Success,
        Exception,
        NoOutput,
        FailedToLaunch
    }
}
