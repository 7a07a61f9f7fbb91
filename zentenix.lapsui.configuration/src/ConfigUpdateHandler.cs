/*
 * Brings the stored configuration up to the build's configuration version by running each
 * section's ApplyUpdates and recording the new version. A store with no version counts as version
 * 1. The version is written only after every section returns, so if one throws, all updates run
 * again on the next check.
 */
using zentenix.lapsui.db.common.Settings;
using zentenix.log;

namespace zentenix.lapsui.configuration
{
    internal static class ConfigUpdateHandler
    {
        internal const int BUILD_CONFIG_VERSION = 3;

        public static void CheckForUpdates()
        {
            int version = SystemSettings.GetInt32("Configuration", "Version", 1);
            // A stored version equal to or above the build version leaves everything untouched.
            if (version < BUILD_CONFIG_VERSION)
            {
                Log.Write($"Updating configuration items to version {BUILD_CONFIG_VERSION}.", LogCat.Verbose);

                ActiveDirectory.ApplyUpdates(BUILD_CONFIG_VERSION);
                Customisation.ApplyUpdates(BUILD_CONFIG_VERSION);
                Email.ApplyUpdates(BUILD_CONFIG_VERSION);
                EmailPUDF.ApplyUpdates(BUILD_CONFIG_VERSION);
                EmailSMTP.ApplyUpdates(BUILD_CONFIG_VERSION);
                LogSettings.ApplyUpdates(BUILD_CONFIG_VERSION);
                ProgramUpdate.ApplyUpdates(BUILD_CONFIG_VERSION);
                RemoteManagementClient.ApplyUpdates(BUILD_CONFIG_VERSION);
                Security.ApplyUpdates(BUILD_CONFIG_VERSION);
                UserSettings.ApplyUpdates(BUILD_CONFIG_VERSION);
                WebHost.ApplyUpdates(BUILD_CONFIG_VERSION);
                ComputerManagement.ApplyUpdates(BUILD_CONFIG_VERSION);
                Worker.ApplyUpdates(BUILD_CONFIG_VERSION);

                SystemSettings.SetValue("Configuration", "Version", BUILD_CONFIG_VERSION);
            }
        }
    }
}
