using zentenix.lapsui.configuration;

namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// The web host's ports and HTTPS setting, for the configuration tools. HTTPS hosting is
    /// always supported by the host; whether it is enabled is the stored setting.
    /// </summary>
    public class PublicHostSettings
    {
        public void GetPorts(ref int httpPort, ref int httpsPort)
        {
            httpPort = WebHost.HTTPPort;
            httpsPort = WebHost.HTTPSPort;
        }

        public void GetCommunicationSecurity(ref bool supported, ref bool enabled)
        {
            supported = true;
            enabled = WebHost.HTTPSEnabled;
        }

        public void SetCommunicationSecurity(bool supported, bool enabled)
        {
            WebHost.HTTPSEnabled = enabled;
        }
    }
}
