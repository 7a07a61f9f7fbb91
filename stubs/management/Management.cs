// Stand-in for Windows Management Instrumentation (System.Management), which Mono does not implement.
// Holds only the types and members zentenix.lapsui.service's WMIHelper calls. A scope connects when its host resolves to
// this machine (any other host answers as a computer without a reachable WMI service: "RPC server is
// unavailable"), and the classes answer for this machine: Win32_OperatingSystem.Win32ShutdownTracker
// checks its parameters and reports success without shutting anything down; Win32_Process.Create
// starts the command line here (stubs/bin holds a no-op gpupdate.exe) and returns its process id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.Management
{
    public enum ImpersonationLevel
    {
        Default = 0,
        Anonymous = 1,
        Identify = 2,
        Impersonate = 3,
        Delegate = 4
    }

    public enum PutType
    {
        None = 0,
        UpdateOnly = 1,
        CreateOnly = 2,
        UpdateOrCreate = 3
    }

    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Authority { get; set; }
        public ImpersonationLevel Impersonation { get; set; } = ImpersonationLevel.Impersonate;
        public bool EnablePrivileges { get; set; }
    }

    public class ObjectGetOptions { }

    public class InvokeMethodOptions { }

    public class PutOptions
    {
        public PutType Type { get; set; } = PutType.UpdateOrCreate;
    }

    public class ManagementPath
    {
        public ManagementPath(string path) { Path = path; }

        public string Path { get; set; }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query) { QueryString = query; }

        public string QueryString { get; set; }
    }

    public class ManagementScope
    {
        /// <summary>"\\host\root\CIMV2": only root\CIMV2 is served.</summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
            Options = options ?? new ConnectionOptions();
        }

        public ManagementPath Path { get; set; }
        public ConnectionOptions Options { get; set; }
        public bool IsConnected { get; private set; }

        internal string Host => Path.Path.TrimStart('\\').Split('\\')[0];

        public void Connect()
        {
            string[] parts = Path.Path.TrimStart('\\').Split(new[] { '\\' }, 2);
            if (parts.Length < 2 || !string.Equals(parts[1].Replace('/', '\\'), @"root\CIMV2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace ");
            }

            if (!IsThisMachine(parts[0]))
            {
                // What a Windows client sees for a host it cannot reach: HRESULT 0x800706BA.
                throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
            }

            IsConnected = true;
        }

        private static bool IsThisMachine(string host)
        {
            if (host == "." || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(host);
            }
            catch (Exception)
            {
                return false;
            }

            var local = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .ToList();

            return addresses.Any(a => IPAddress.IsLoopback(a) || local.Contains(a));
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly Dictionary<string, PropertyData> properties = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);

        internal PropertyDataCollection(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                properties[name] = new PropertyData(name, null);
            }
        }

        public PropertyData this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out PropertyData data))
                {
                    throw new ManagementException("Not found ");
                }
                return data;
            }
        }

        public IEnumerator GetEnumerator() => properties.Values.GetEnumerator();
    }

    public class ManagementBaseObject
    {
        internal ManagementBaseObject(IEnumerable<string> propertyNames)
        {
            Properties = new PropertyDataCollection(propertyNames);
        }

        public PropertyDataCollection Properties { get; }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        public object GetPropertyValue(string propertyName) => this[propertyName];

        public void SetPropertyValue(string propertyName, object propertyValue) => this[propertyName] = propertyValue;
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> objects)
        {
            this.objects = objects.ToList();
        }

        public int Count => objects.Count;

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(WmiClass wmiClass) : base(wmiClass.Properties)
        {
            Class = wmiClass;
        }

        internal WmiClass Class { get; }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            WmiMethod method = Class.GetMethod(methodName);
            if (method.Static)
            {
                throw new ManagementException("Invalid method ");
            }
            return method.Invoke(inParameters);
        }

        /// <summary>
        /// Put always throws here, whereas in System.Management it writes the object's changed
        /// properties back to WMI.
        /// </summary>
        public void Put(PutOptions options)
        {
            // The classes served here have no writable properties.
            throw new ManagementException("Not supported ");
        }
    }

    public class ManagementClass : ManagementObject
    {
        private readonly ManagementScope scope;
        private readonly string className;
        private bool loaded;

        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(WmiClass.Find(path.Path) ?? WmiClass.Unknown)
        {
            this.scope = scope;
            className = path.Path;
        }

        public void Get()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
            if (WmiClass.Find(className) == null)
            {
                throw new ManagementException("Not found ");
            }
            loaded = true;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (!loaded)
            {
                Get();
            }
            return new ManagementBaseObject(Class.GetMethod(methodName).InParameters);
        }

        public ManagementObjectCollection GetInstances()
        {
            if (!loaded)
            {
                Get();
            }
            return new ManagementObjectCollection(Class.Instances());
        }

        public new ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            if (!loaded)
            {
                Get();
            }
            WmiMethod method = Class.GetMethod(methodName);
            if (!method.Static)
            {
                throw new ManagementException("Invalid method ");
            }
            return method.Invoke(inParameters);
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>Answers "SELECT * FROM class" only; any other query is refused as WMI refuses a bad one.</summary>
        public ManagementObjectCollection Get()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
            string[] words = (query.QueryString ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length != 4 || !words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) || words[1] != "*" || !words[2].Equals("FROM", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid query ");
            }
            WmiClass wmiClass = WmiClass.Find(words[3]) ?? throw new ManagementException("Invalid class ");
            return new ManagementObjectCollection(wmiClass.Instances());
        }
    }

    internal class WmiMethod
    {
        public string Name;
        public bool Static;
        public string[] InParameters;
        public string[] OutParameters;
        public Action<ManagementBaseObject, ManagementBaseObject> Body;

        public ManagementBaseObject Invoke(ManagementBaseObject inParameters)
        {
            var outParameters = new ManagementBaseObject(OutParameters);
            Body(inParameters ?? new ManagementBaseObject(InParameters), outParameters);
            return outParameters;
        }
    }

    internal class WmiClass
    {
        public string Name;
        public string[] Properties = new string[0];
        public WmiMethod[] Methods = new WmiMethod[0];
        public Func<WmiClass, IEnumerable<ManagementObject>> List;

        public static readonly WmiClass Unknown = new WmiClass { Name = string.Empty };

        private static readonly WmiClass[] classes =
        {
            new WmiClass
            {
                // Only CSName and Caption are served for Win32_OperatingSystem here. Asking for
                // any other property, such as LastBootUpTime, throws "Not found", while on Windows
                // the class has many more properties.
                Name = "Win32_OperatingSystem",
                Properties = new[] { "CSName", "Caption" },
                // This machine is the one instance.
                List = c => new[] { new ManagementObject(c) { ["CSName"] = Environment.MachineName, ["Caption"] = Environment.OSVersion.VersionString } },
                Methods = new[]
                {
                    new WmiMethod
                    {
                        Name = "Win32ShutdownTracker",
                        InParameters = new[] { "Timeout", "Comment", "ReasonCode", "Flags" },
                        OutParameters = new[] { "ReturnValue" },
                        // Reported as done; this machine is not shut down or restarted.
                        Body = (i, o) => o["ReturnValue"] = i["Flags"] is int ? 0u : 87u
                    }
                }
            },
            new WmiClass
            {
                Name = "Win32_Process",
                Properties = new[] { "ProcessId", "CommandLine" },
                Methods = new[]
                {
                    new WmiMethod
                    {
                        Name = "Create",
                        Static = true,
                        InParameters = new[] { "CommandLine", "CurrentDirectory", "ProcessStartupInformation" },
                        OutParameters = new[] { "ProcessId", "ReturnValue" },
                        Body = CreateProcess
                    }
                }
            }
        };

        public static WmiClass Find(string name) => classes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

        public WmiMethod GetMethod(string name)
        {
            return Methods.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)) ?? throw new ManagementException("Method not found ");
        }

        public IEnumerable<ManagementObject> Instances()
        {
            if (List == null)
            {
                // Win32_Process has no List here, so GetInstances or "SELECT * FROM Win32_Process"
                // throws "Not supported". On Windows, the same calls return one instance per
                // running process.
                throw new ManagementException("Not supported ");
            }
            return List(this);
        }

        /// <summary>Win32_Process.Create: starts the command line here. Return values as WMI's: 0 started, 2 access denied, 9 path not found, 21 invalid parameter, 8 other failure.</summary>
        private static void CreateProcess(ManagementBaseObject i, ManagementBaseObject o)
        {
            string commandLine = (i["CommandLine"] as string ?? string.Empty).Trim();
            if (commandLine.Length == 0)
            {
                o["ReturnValue"] = 21u;
                return;
            }
            // The command line is split at its first space. A quoted program path that contains
            // spaces is therefore not parsed the way Windows' CreateProcess parses it.
            int split = commandLine.IndexOf(' ');
            var startInfo = new ProcessStartInfo(split < 0 ? commandLine : commandLine.Substring(0, split), split < 0 ? string.Empty : commandLine.Substring(split + 1))
            {
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Only CommandLine and CurrentDirectory are read here. ProcessStartupInformation is
            // ignored, unlike on Windows, where it sets up the new process.
            if (i["CurrentDirectory"] is string directory && directory.Length > 0)
            {
                startInfo.WorkingDirectory = directory;
            }
            try
            {
                using (Process process = Process.Start(startInfo))
                {
                    o["ProcessId"] = (uint)process.Id;
                    o["ReturnValue"] = 0u;
                }
            }
            catch (Win32Exception ex)
            {
                o["ReturnValue"] = ex.NativeErrorCode == 2 || ex.NativeErrorCode == 3 ? 9u : ex.NativeErrorCode == 5 || ex.NativeErrorCode == 13 ? 2u : 8u;
            }
        }
    }
}
