/*
 * Applies one-time data changes after an upgrade by comparing the version stored in
 * ProgramUpdate.CurrentVersion with the running file version. Each step is guarded by a version
 * threshold. The stored version is then set to the running version, so the steps do not repeat.
 */
using System;
using zentenix.lapsui.configuration;
using zentenix.log;
using zentenix.system.ExtensionMethods;

namespace zentenix.lapsui.service.Management
{
    public static class PostUpgradeOperations
    {
        /// <summary>
        /// An empty stored version is read as 0.0.0, which passes every threshold below. A
        /// malformed version string throws inside the outer try; it is logged and the stored
        /// version is left unchanged, so the check repeats on the next call.
        /// </summary>
        public static void RunPostUpgradeOperations()
        {
            try
            {
                string currentUpgradeVersion = ProgramUpdate.CurrentVersion;
                string programVersion = ProgramUpdate.GetFileVersion();

                Version currentVersion = new Version(0, 0, 0);
                Version applicationVersion = new Version(programVersion);

                if (!string.IsNullOrWhiteSpace(currentUpgradeVersion))
                {
                    currentVersion = new Version(currentUpgradeVersion);
                }

                Log.Write("Checking for Post-Upgrade operations (current update status {0}, program version {1})...", LogCat.Information, currentVersion.SafeToString(4), applicationVersion.SafeToString(4));

                if (currentVersion == applicationVersion)
                {
                    Log.Write("No Post-Upgrade operations outstanding.",LogCat.Information);
                    return;
                }

                if (currentVersion < new Version(3, 0, 9, 0))
                {
                    // Populate the Web Host Public IP Address in case it was not used during configuration.
                    Log.Write("Applying version 3.0.9.0 post-upgrade operations.", LogCat.System);
                    try
                    {
                        string hostIp = WebHost.HostIPAddress;
                        // Without a configured address, every address found on the host is added;
                        // otherwise only the configured address is added.
                        if (string.IsNullOrWhiteSpace(hostIp))
                        {
                            var addresses = zentenix.http.WebHost.GetHostIPAddresses();
                            if (addresses.Count > 0)
                            {
                                foreach (var address in addresses)
                                {
                                    Log.Write("Adding IP Address {0} to Host Address List.", LogCat.Information, address);
                                    WebHost.AppendHostAddressList(address, true);
                                }
                            }
                        }
                        else
                        {
                            Log.Write("Adding user-configured IP Address {0} to Host Address List.", LogCat.Information, hostIp);
                            WebHost.AppendHostAddressList(hostIp, true);
                        }

                        // The DNS hostname is added in both cases.
                        string hostName = zentenix.http.WebHost.GetHostName();
                        if (!string.IsNullOrWhiteSpace(hostName))
                        {
                            Log.Write("Adding DNS hostname {0} to Host Address List.", LogCat.Information, hostName);
                            WebHost.AppendHostAddressList(hostName, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception applying post-upgrade operations.", ex);
                    }
                }

                // Recorded with four parts so the equality check above matches on the next start.
                ProgramUpdate.CurrentVersion = applicationVersion.SafeToString(4);
            } catch (Exception ex)
            {
                Log.WriteException("Exception in Post-Upgrade Operation Handler.", ex);
            }
        }
    }
}
