using System;
using System.IO;
using System.Linq;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.log;
using zentenix.system;
using zentenix.system.Localization;

namespace zentenix.lapsui.service.Utilities
{
    /// <summary>
    /// Start-up steps shared by the service and the tools, and control of the installed service.
    /// Service control goes through the "sc" and "net" commands, since the service control
    /// manager is reached through them.
    /// </summary>
    public static class ServiceUtil
    {
        private const string SERVICE_NAME = "OVERLAPSProTrial";

        /// <summary>
        /// Runs before logging is set up. A service starts in the system folder, so relative
        /// paths are pointed back at the program's own folder.
        /// </summary>
        public static void PreInitialise()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>
        /// Points the database at the configuration folder, writes any missing default settings
        /// and loads the customisation and language settings.
        /// </summary>
        public static void Initialise()
        {
            DatabaseSettings.SetDatabaseFilename(Path.Combine(Common.GetConfigurationDirectory(), "overlaps.sqlite"));

            configuration.Initialise.SetDefaults();
            configuration.Initialise.RunInitialisation();

            Language.SetSystemLanguageCode(Customisation.Language);
        }

        public static void InitializeWebHostLimits()
        {
            zentenix.http.Request.RequestData.SetLimits(WebHost.MaxInputStreamSizeBytes, WebHost.MaxInputVarsPerRequest);
        }

        /// <summary>
        /// Service only: applies the configured log level, then runs the post-start steps.
        /// </summary>
        public static void PostInitialize()
        {
            Log.SetLogLevel(LogSettings.LogLevel);

            configuration.Initialise.RunPostInitialisation();
        }

        /// <summary>
        /// Leaves both flags unchanged when the status cannot be read.
        /// </summary>
        public static void ServiceStatus(ref bool installed, ref bool running)
        {
            CLIOutput output = new ServiceCommand().Run("sc", $"query \"{SERVICE_NAME}\"");
            if (output.Result != CLIResult.Success)
            {
                return;
            }

            // 1060: the specified service does not exist as an installed service.
            installed = !output.Lines.Any(l => l.Contains("1060"));
            running = installed && output.Lines.Any(l => l.Contains("STATE") && l.Contains("RUNNING"));
        }

        public static bool ServiceExistsAndIsRunning()
        {
            bool installed = false;
            bool running = false;
            ServiceStatus(ref installed, ref running);
            return installed && running;
        }

        public static bool StartService()
        {
            Log.Write("Starting service {0}.", LogCat.System, SERVICE_NAME);
            return new ServiceCommand().Run("net", $"start \"{SERVICE_NAME}\"").ExitCode == 0;
        }

        public static bool StopService()
        {
            Log.Write("Stopping service {0}.", LogCat.System, SERVICE_NAME);
            return new ServiceCommand().Run("net", $"stop \"{SERVICE_NAME}\"").ExitCode == 0;
        }

        /// <summary>
        /// A service that is not running is started.
        /// </summary>
        public static bool RestartService()
        {
            if (ServiceExistsAndIsRunning())
            {
                StopService();
            }
            return StartService();
        }

        /// <summary>
        /// Takes effect when the service next starts.
        /// </summary>
        public static void EnableHTTPS()
        {
            WebHost.HTTPSEnabled = true;
            Log.Write("HTTPS enabled.", LogCat.Log);
        }

        public static void DisableHTTPS()
        {
            WebHost.HTTPSEnabled = false;
            Log.Write("HTTPS disabled.", LogCat.Log);
        }

        private class ServiceCommand : CommandLineInterface
        {
            public CLIOutput Run(string command, string arguments)
            {
                return RunCommandLine(command, arguments);
            }
        }
    }
}
