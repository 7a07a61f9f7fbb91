/*
 * Resolves the local machine name through DNS and returns the host name that lookup reports.
 */
using System;
using System.Net;

namespace zentenix.system.Network
{
    public static class DNS
    {
        public static String GetHostname()
        {
            IPHostEntry hostEntry = Dns.GetHostEntry(Environment.MachineName);
            if (null == hostEntry) return null;
            return hostEntry.HostName;
        }
    }
}
