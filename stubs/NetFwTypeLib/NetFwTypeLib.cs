// Stand-in for the Windows Firewall COM type library (hnetcfg.dll's NetFwTypeLib interop assembly),
// declaring only the interfaces and values zentenix.system's Network/Firewall.cs uses. There is no COM and no
// "HNetCfg.*" ProgID on this machine, so Firewall's Activator.CreateInstance fails and its own error
// path answers (firewall not enabled / Error), as on a Windows host without the firewall service.
using System.Collections;

namespace NetFwTypeLib
{
    public enum NET_FW_RULE_DIRECTION_ { NET_FW_RULE_DIR_IN = 1, NET_FW_RULE_DIR_OUT = 2, NET_FW_RULE_DIR_MAX = 3 }

    public enum NET_FW_RULE_PROTOCOL_ { NET_FW_PROTOCOL_TCP = 6, NET_FW_PROTOCOL_UDP = 17, NET_FW_PROTOCOL_ANY = 256 }

    public enum NET_FW_ACTION_ { NET_FW_ACTION_BLOCK = 0, NET_FW_ACTION_ALLOW = 1, NET_FW_ACTION_MAX = 2 }

    public interface INetFwProfile { bool FirewallEnabled { get; set; } }

    public interface INetFwPolicy { INetFwProfile CurrentProfile { get; } }

    public interface INetFwMgr { INetFwPolicy LocalPolicy { get; } }

    public interface INetFwRule
    {
        string Name { get; set; }
        string ApplicationName { get; set; }
        string serviceName { get; set; }
        int Protocol { get; set; }
        string LocalPorts { get; set; }
        NET_FW_RULE_DIRECTION_ Direction { get; set; }
        bool Enabled { get; set; }
        NET_FW_ACTION_ Action { get; set; }
    }

    public interface INetFwRules : IEnumerable { int Count { get; } }

    public interface INetFwPolicy2 { INetFwRules Rules { get; } }
}
