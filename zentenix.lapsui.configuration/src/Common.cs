/*
 * Gives the configuration folder under the machine-wide application data directory, and writes the
 * configuration settings, for now the Active Directory section, to the log.
 */
using zentenix.log;
using System;
using System.IO;

namespace zentenix.lapsui.configuration
{
    public static class Common
    {
        public static string GetConfigurationDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Fabrikam Works",
                "OVERLAPS");
        }

        public static void Dump(LogCat logCat = LogCat.Information)
        {
            Log.Write("Configuration Settings:", logCat);

            Log.Write("    Active Directory", logCat);
            ActiveDirectory.Dump(logCat);
        }
    }
}
