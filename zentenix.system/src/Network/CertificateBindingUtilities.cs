using zentenix.system.ExtensionMethods;
using Microsoft.Win32;
using System;

namespace zentenix.system.Network
{
    /// <summary>
    /// Helpers that edit the HTTP.SYS SSL binding entries in the registry directly, without going
    /// through netsh.
    /// </summary>
    public static class CertificateBindingUtilities
    {
        private const string REGKEY_IP_BINDING = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslBindingInfo";
        private const string REGKEY_SERVER_NAME_INDICATIONS = @"SYSTEM\CurrentControlSet\Services\HTTP\Parameters\SslSniBindingInfo";
        /// <summary>
        /// These bytes are compared exactly against each binding's "AppId" registry value. A
        /// binding is edited only when the whole value matches this array.
        /// </summary>
        private static readonly byte[] OVERLAPS_APPID_BYTES = new byte[] { 0x69, 0x3F, 0x89, 0x4E, 0x6D, 0x20, 0xE3, 0x49, 0xAF, 0x7E, 0x58, 0x13, 0xA2, 0xCF, 0x02, 0x81 };

        /// <summary>
        /// Disable the "Extended Protection" support in the specified registry branch (REGKEY_IP_BINDING or REGKEY_SERVER_NAME_INDICATIONS) for the {4e893f69-206d-49e3-af7e-5813a2cf0281} APP ID.
        /// </summary>
        /// <param name="registryKey"></param>
        /// <param name="verbose">Output all information to the console.</param>
        /// <returns>The number of binding updates made.</returns>
        private static int disableClientCertificateVerification(string registryKey, bool verbose = false)
        {
            // Any exception is logged and then rethrown, so a failure partway through can leave
            // earlier bindings already changed.
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                {
                    // The parent key is opened read-only. Only each binding subkey below it is
                    // opened writable.
                    using (RegistryKey bindingsKey = baseKey.OpenSubKey(registryKey, false))
                    {
                        if (null == bindingsKey)
                        {
                            if (verbose) Console.WriteLine("Failed to open registry key {0}.", registryKey);
                            // A missing branch is treated as zero updates rather than as an error,
                            // because a machine may have no bindings of that kind.
                            return 0;
                        }
                        string[] bindings = bindingsKey.GetSubKeyNames();
                        if (null == bindings || bindings.Length == 0)
                        {
                            if (verbose) Console.WriteLine("No bindings found in registry key {0}.", registryKey);
                            return 0;
                        }
                        int updatecount = 0;
                        foreach (var binding in bindings)
                        {
                            using (RegistryKey bindingKey = bindingsKey.OpenSubKey(binding, true))
                            {
                                if (null == bindingKey)
                                {
                                    if (verbose) Console.WriteLine("Failed to open binding key {0}/{1}.", registryKey, binding);
                                    continue;
                                }
                                if (verbose) Console.WriteLine("Checking binding key {0}/{1}.", registryKey, binding);
                                // The cast assumes AppId is stored as binary. A value of any other
                                // registry type throws InvalidCastException, which the catch
                                // rethrows.
                                byte[] appId = (byte[])bindingKey.GetValue("AppId");
                                if (null == appId || appId.Length == 0)
                                {
                                    if (verbose) Console.WriteLine("Application ID could not be read from {0}/{1}.", registryKey, binding);
                                    continue;
                                }
                                bool isOverlaps = appId.BinaryCompare(OVERLAPS_APPID_BYTES);
                                if (!isOverlaps)
                                {
                                    if (verbose) Console.WriteLine("This binding is not for OVERLAPS: {0}/{1}.", registryKey, binding);
                                    continue;
                                }
                                // The cast to int assumes a DWORD. If the value is missing, the
                                // default 0 leaves the flag clear and nothing is written.
                                int currentDefaultFlags = (int)(bindingKey.GetValue("DefaultFlags", 0));
                                if (verbose) Console.WriteLine("DefaultFlags for {0}/{1} = {2}.", registryKey, binding, currentDefaultFlags);
                                // Only bit 0x2 is cleared and every other bit is kept. For
                                // example, 3 becomes 1. Bindings where the bit is already clear
                                // are not written or counted, so running this again reports 0.
                                if ((currentDefaultFlags & 2) == 2)
                                {
                                    currentDefaultFlags = currentDefaultFlags & (~0x2); // remove one flag
                                    bindingKey.SetValue("DefaultFlags", currentDefaultFlags, RegistryValueKind.DWord);
                                    updatecount++;
                                }
                            }
                        }
                        return updatecount;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Log.WriteException("Exception disabling client certificate checks.", ex);
                throw;
            }
        }

        /// <summary>
        /// OVERLAPS needs Client Certificates enabled. This method disable the "Extended Protection" support in the registry for the {4e893f69-206d-49e3-af7e-5813a2cf0281} AppID.
        /// This change only affects additional HTTP.SYS URL bindings added for OVERLAPS using the Certificate Snap-In/netsh.
        /// </summary>
        /// <returns>The number of binding updates made.</returns>
        public static int DisableSNIClientCertificateVerification(bool verbose = false)
        {
            // This targets the host-name (SNI) bindings, keyed as host:port.
            return disableClientCertificateVerification(REGKEY_SERVER_NAME_INDICATIONS, verbose);
        }

        /// <summary>
        /// OVERLAPS needs Client Certificates enabled. This method disable the "Extended Protection" support in the registry for the {4e893f69-206d-49e3-af7e-5813a2cf0281} AppID.
        /// This change only affects additional HTTP.SYS URL bindings added for OVERLAPS using the Certificate Snap-In/netsh.
        /// </summary>
        /// <returns>The number of binding updates made.</returns>
        public static int DisableIPClientCertificateVerification(bool verbose = false)
        {
            // This targets the IP bindings, keyed as ip:port.
            return disableClientCertificateVerification(REGKEY_IP_BINDING, verbose);
        }

    }
}
