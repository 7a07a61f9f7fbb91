/*
 * Collects one command run's status, exit code and output lines; OutputToConsole prints the status
 * first, then each line.
 */
using System.Collections.Generic;

namespace olconfig.Helpers
{
    class CLIOutput
    {
        public int ExitCode;

        public void OutputToConsole()
        {
            System.Console.WriteLine(Result.ToString());
            foreach (string line in Lines)
            {
                System.Console.WriteLine(line);
            }
        }
        public List<string> Lines = new List<string>();
        /// <summary>
        /// Stays NoOutput unless a run sets another status.
        /// </summary>
        public CLIResult Result = CLIResult.NoOutput;
    }
}
