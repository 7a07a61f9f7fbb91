/*
 * Registers the program as a Windows service when run by the .NET install tooling, which finds
 * this class through RunInstaller(true). Install adds a service installer with automatic start and
 * a process installer for the LocalSystem account, then calls base.Install so both take effect.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Collections;

namespace zentenix.lapsui.service
{
    [System.ComponentModel.RunInstaller(true)]
    public class ServiceInstall : System.Configuration.Install.Installer
    {
        public ServiceInstall()
        {
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            ServiceInstaller install = new ServiceInstaller();
            // Must equal the ServiceName set in ServiceHandler's constructor.
            install.ServiceName = "OVERLAPSProTrial";
            install.DisplayName = "OVERLAPS Pro Trial Web Service";
            install.Description = "Web interface to the Microsoft Local Administrator Password Solution provided by Int64 Software Ltd.";
            install.StartType = ServiceStartMode.Automatic;

            this.Installers.Add(install);

            ServiceProcessInstaller processInstall = new ServiceProcessInstaller();
            // LocalSystem is a built-in account, so no username or password is supplied.
            processInstall.Account = ServiceAccount.LocalSystem;
            processInstall.Username = null;
            processInstall.Password = null;

            this.Installers.Add(processInstall);
            base.Install(stateSaver);
        }
    }
}
