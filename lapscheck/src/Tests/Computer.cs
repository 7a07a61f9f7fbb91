/*
 * Checks whether a directory object is a computer and whether its LAPS attributes can be read,
 * binding with explicit credentials when they are given. A base-scope search fetches the legacy
 * and Windows LAPS attribute names together. Each attribute is then reported as unset, as a UTC
 * time or as readable. The test passes only when at least one attribute holds a value that is not
 * a time, so an expiry alone never counts as a password.
 */
using System;
using System.DirectoryServices;
using System.Linq;

namespace lapscheck.Tests
{
    /// <summary>
    /// Reads the computer's LAPS attributes through a search, as the service reads them. Passwords
    /// are not printed, only whether they could be read.
    /// </summary>
    internal static class Computer
    {
        /// <summary>
        /// Fails when the object is not a computer or none of its LAPS passwords can be read.
        /// </summary>
        public static bool RunTest(string distinguishedName, string username = null, string password = null)
        {
            try
            {
                Output.WriteLine("Reading the computer's LAPS attributes...");
                using (var entry = ADDE.GetDirectoryEntry(distinguishedName, username, password))
                using (var searcher = new DirectorySearcher(entry, "(objectClass=computer)", LAPSProperties.Legacy.Concat(LAPSProperties.WindowsLAPS).ToArray(), SearchScope.Base))
                {
                    // SearchScope.Base limits the search to the object itself, so the objectClass
                    // filter makes FindOne return null for any object that is not a computer.
                    SearchResult result = searcher.FindOne();
                    if (result == null)
                    {
                        Output.WriteLine("Error: the object is not a computer.");
                        return false;
                    }

                    bool passwordRead = false;
                    foreach (string attribute in LAPSProperties.Legacy.Concat(LAPSProperties.WindowsLAPS))
                    {
                        // An empty collection covers both an absent attribute and one the caller
                        // may not read, because the search result cannot tell these apart.
                        if (result.Properties[attribute].Count == 0)
                        {
                            Output.WriteLine("  {0}: Not Set (or no permission to read it)", attribute);
                        }
                        else if (result.Properties[attribute][0] is long fileTime)
                        {
                            // A long value is read as a Windows file time, such as an expiry, and
                            // is shown as a date rather than counted as a password.
                            Output.WriteLine("  {0}: {1:yyyy-MM-dd HH:mm:ss} UTC", attribute, DateTime.FromFileTimeUtc(fileTime));
                        }
                        else
                        {
                            // Any value that is not a long counts as a readable password, so one
                            // such attribute is enough for the test to pass.
                            passwordRead = true;
                            Output.WriteLine("  {0}: Readable", attribute);
                        }
                    }

                    if (!passwordRead)
                    {
                        Output.WriteLine("Error: no LAPS password could be read for this computer.");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // On a negative HResult, "X" prints the two's-complement form, so 0x80070005 shows
                // as [0x80070005].
                Output.WriteLine("Failed to read the computer: [0x{0}] {1}", ex.HResult.ToString("X"), ex.Message);
            }

            // Reached only after an exception, because both branches inside the using blocks
            // return.
            return false;
        }
    }
}
