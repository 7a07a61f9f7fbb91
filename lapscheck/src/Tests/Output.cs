using System;

namespace lapscheck.Tests
{
    /// <summary>
    /// Writes the checks' results to the console. A message without arguments is written as it is,
    /// so braces in it need no escaping.
    /// </summary>
    internal static class Output
    {
        public static void WriteLine(string message, params object[] p)
        {
            if (p == null || p.Length == 0)
            {
                Console.WriteLine(message);
            }
            else
            {
                Console.WriteLine(message, p);
            }
        }
    }
}
