/*
 * Starts the process either as a Windows service or, when run interactively with arguments, as its
 * own installer. Install and uninstall switches match case-insensitively in -, / or -- form, full
 * or single-letter, and the last recognised switch wins. Installation runs through
 * AssemblyInstaller on the entry assembly and ends the process with an exit code: 0 for success, 1
 * after a rollback, 2 when the rollback fails, 3 when anything else throws.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace zentenix.lapsui.service.pro
{
    class Program
    {
        private static string[] INSTALL_OPERATORS = new string[] {
            "-I",
            "/I",
            "--I",
            "-INSTALL",
            "/INSTALL",
            "--INSTALL"
        };

        private static string[] UNINSTALL_OPERATORS = new string[] {
            "-U",
            "/U",
            "--U",
            "-UNINSTALL",
            "/UNINSTALL",
            "--UNINSTALL"
        };


        static void Main(string[] args)
        {
            // A run without an interactive user, or an interactive run without arguments, takes
            // the service branch.
            if (Environment.UserInteractive && ((args?.Length ?? 0) > 0))
            {
                InstallMode mode = InstallMode.None;

                foreach (string a in args)
                {
                    // Each argument is upper-cased before lookup, so /install and -i both match;
                    // unrecognised arguments are ignored.
                    if (INSTALL_OPERATORS.Contains(a.ToUpperInvariant()))
                        mode = InstallMode.Install;
                    else if (UNINSTALL_OPERATORS.Contains(a.ToUpperInvariant()))
                        mode = InstallMode.Uninstall;
                }

                if (mode == InstallMode.Install)
                    Install();
                else if (mode == InstallMode.Uninstall)
                    Uninstall();

                // Reached only when no switch was recognised, since Install and Uninstall end the
                // process themselves; the process then exits with 0 having done nothing.
                Environment.Exit(0);
            }
            else
            {
                var ServicesToRun = new ServiceBase[]
                {
                    new ServiceHandler()
                };

                ServiceBase.Run(ServicesToRun);
            }
        }

        private static void Install()
        {
            try
            {
                using (AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetEntryAssembly(), null))
                {
                    installer.UseNewContext = true;
                    IDictionary savedState = new System.Collections.Hashtable();

                    try
                    {
                        // Commit runs only after Install succeeds, with the same savedState
                        // carrying data between the installer phases.
                        installer.Install(savedState);
                        installer.Commit(savedState);

                        Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            // Rollback reuses the state recorded by the failed step; exit code 1
                            // tells the caller the change was undone.
                            installer.Rollback(savedState);
                            Environment.Exit(1);
                        }
                        catch (Exception ex2)
                        {
                            // No logger available... FAIL!
                            Environment.Exit(2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No logger available... FAIL!
                Environment.Exit(3);
            }
        }

        private static void Uninstall()
        {
            try
            {
                using (AssemblyInstaller installer = new AssemblyInstaller(Assembly.GetEntryAssembly(), null))
                {
                    installer.UseNewContext = true;
                    IDictionary savedState = new System.Collections.Hashtable();

                    try
                    {
                        installer.Uninstall(savedState);

                        Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            installer.Rollback(savedState);
                            Environment.Exit(1);
                        }
                        catch (Exception ex2)
                        {
                            // No logger available... FAIL!
                            Environment.Exit(2);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // No logger available... FAIL!
                Environment.Exit(3);
            }
        }

        private enum InstallMode
        {
            None,
            Install,
            Uninstall
        }
    }
}
