/*
 * Holds remote management settings: an IP whitelist with no default, a management port defaulting
 * to 4437, and a session cookie name defaulting to "sessionid".
 */
using System.Collections.Generic;

namespace zentenix.lapsui.remote.common.Configuration
{
    public class RemoteManagementConfiguration
    {
        public List<string> IPWhitelist { get; set; }
        public int ManagementPort { get; set; } = 4437;
        public string SessionCookieName { get; set; } = "sessionid";
    }
}
