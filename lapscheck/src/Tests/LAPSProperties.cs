/*
 * Reads the schema naming context from RootDSE and searches directly under it, with one OR filter,
 * for the five attribute names, printing each as found or not. The check passes when either the
 * legacy set or the Windows LAPS set is complete. Any exception is printed with its HResult and
 * fails the check.
 */
using System;
using System.DirectoryServices;
using System.Linq;

namespace lapscheck.Tests
{
    /// <summary>
    /// Checks the schema for the legacy LAPS and Windows LAPS attributes.
    /// </summary>
    internal static class LAPSProperties
    {
        /// <summary>
        /// These arrays both build the search filter and drive the checks, so a name added here is
        /// searched for and also required for its set to count as installed.
        /// </summary>
        public static readonly string[] Legacy = { "ms-Mcs-AdmPwd", "ms-Mcs-AdmPwdExpirationTime" };
        public static readonly string[] WindowsLAPS = { "msLAPS-Password", "msLAPS-EncryptedPassword", "msLAPS-PasswordExpirationTime" };

        /// <summary>
        /// Passes when the schema holds either set of attributes in full.
        /// </summary>
        public static bool Test(string distinguishedName, string username = null, string password = null)
        {
            try
            {
                Output.WriteLine("Checking the Active Directory schema for the LAPS attributes...");
                // The filter holds one term per name, as
                // (|(lDAPDisplayName=ms-Mcs-AdmPwd)(lDAPDisplayName=ms-Mcs-AdmPwdExpirationTime)...),
                // and only lDAPDisplayName is loaded for each result.
                using (var rootDse = ADDE.GetDirectoryEntry("RootDSE", username, password))
                using (var schema = ADDE.GetDirectoryEntry(rootDse.Properties["schemaNamingContext"].Value.ToString(), username, password))
                using (var searcher = new DirectorySearcher(schema, "(|" + string.Concat(Legacy.Concat(WindowsLAPS).Select(a => "(lDAPDisplayName=" + a + ")")) + ")", new[] { "lDAPDisplayName" }, SearchScope.OneLevel))
                using (var results = searcher.FindAll())
                {
                    var found = results.Cast<SearchResult>().Select(r => r.Properties["lDAPDisplayName"][0].ToString()).ToList();
                    foreach (string attribute in Legacy.Concat(WindowsLAPS))
                    {
                        Output.WriteLine("  {0}: {1}", attribute, found.Contains(attribute, StringComparer.OrdinalIgnoreCase) ? "Found" : "Not Found");
                    }

                    // Names are compared case-insensitively. If both legacy names are found but
                    // msLAPS-EncryptedPassword is missing, legacy is true and windowsLAPS is
                    // false, and the check still passes.
                    bool legacy = Legacy.All(a => found.Contains(a, StringComparer.OrdinalIgnoreCase));
                    bool windowsLAPS = WindowsLAPS.All(a => found.Contains(a, StringComparer.OrdinalIgnoreCase));
                    Output.WriteLine("  Legacy LAPS schema: {0}", legacy ? "Installed" : "Not Installed");
                    Output.WriteLine("  Windows LAPS schema: {0}", windowsLAPS ? "Installed" : "Not Installed");

                    if (!legacy && !windowsLAPS)
                    {
                        Output.WriteLine("Error: the LAPS attributes are not in the schema.");
                        return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // ToString("X") shows a negative HResult as its eight-digit two's-complement hex.
                Output.WriteLine("Failed to read the schema: [0x{0}] {1}", ex.HResult.ToString("X"), ex.Message);
            }

            // This line is reached only after an exception.
            return false;
        }
    }
}
