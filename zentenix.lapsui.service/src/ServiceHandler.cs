/*
 * Hosts the program as a Windows service. OnStart runs in two guarded phases: first logging,
 * database migration, cache cleanup and configuration, resource and log setup; then it builds the
 * HTTP web host from configured settings, optionally adds a management listener on a separate
 * port, starts the host and starts one of two worker systems. A failure in either phase is logged
 * and ends the process with the exception's HResult as exit code. The static webHost created in
 * OnStart is what OnStop shuts down and IsWebHostListening queries.
 */
using System;
using System.Linq;
using System.ServiceProcess;

using zentenix.log;
using zentenix.http;
using zentenix.resourcemanager;
using zentenix.lapsui.configuration;
using zentenix.lapsui.service.Utilities;
using zentenix.lapsui.service.WebRequestHandler;
using zentenix.lapsui.service.Management;
using zentenix.lapsui.remote.common.WebRequestHandler;
using zentenix.http.Config;
using System.IO;
using zentenix.lapsui.service.Config;
using zentenix.lapsui.remote.common;
using WebHost = zentenix.lapsui.configuration.WebHost;

namespace zentenix.lapsui.service
{
    public class ServiceHandler : ServiceBase, IDisposable
    {
        /// <summary>
        /// Null until OnStart constructs it; shared by OnStart, OnStop and IsWebHostListening.
        /// </summary>
        private static zentenix.http.WebHost webHost;

        public ServiceHandler()
        {
            // Matches the ServiceName registered in ServiceInstall.Install; the two must stay
            // equal for the service control manager to bind this class to the installed service.
            this.ServiceName = "OVERLAPSProTrial";
            this.CanPauseAndContinue = false;
            // Hooked up in the constructor, before any start work, so a crash at any later point
            // is written to the log and flushed.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object; if it is not an Exception the cast yields null.
            Log.WriteException("Unhandled exception.", e.ExceptionObject as Exception);
            Log.Flush();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Runs before Log.Initialize, so anything it does cannot rely on the log yet.
                ServiceUtil.PreInitialise();

                Log.Initialize("OVERLAPS", "overlaps.log");
                Log.Flush();
                Log.Write("Service Startup Initiated.");

                try
                {
                    // Only a Failed result stops startup; any other result lets initialization
                    // continue.
                    if (DatabaseEx.DoDatabaseUpdate() == DatabaseEx.DatabaseUpdateResult.Failed)
                    {
                        Log.Write("Failed to carry out database migration. Service cannot start.", LogCat.Error);
                        Log.Flush();
                        throw new ApplicationException("Failed to carry out database migration.");
                    }
                }
                catch (ApplicationException)
                {
                    //we've already logged the exception if this is an application exception
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure from the migration is logged here and rethrown as an
                    // ApplicationException with the original as inner exception; the outer handler
                    // then exits the process.
                    Log.WriteException("Exception running database upgrade.", ex);
                    Log.Flush();
                    throw new ApplicationException("Exception running database upgrade.", ex);
                }

                //we should clear the user sequence object now it has been complete loaded into the db
                if (ConfigurationFile.Global != null && ConfigurationFile.Global.Site.Users != null)
                {
                    // The user list has been loaded into the database by the migration above, so
                    // the in-memory copy is dropped.
                    ConfigurationFile.Global.Site.Users = null;
                }

                //clear structure cache after upgrade
                string structCacheFile = Path.Combine(Common.GetConfigurationDirectory(), "structure.cache");
                // Deleting the cache is best effort: any exception is swallowed and startup
                // carries on.
                if (File.Exists(structCacheFile))
                {
                    try
                    {
                        File.Delete(structCacheFile);
                    }
                    catch (Exception)
                    {
                    }
                }

                // From here the order matters: Initialise, migration check and web host limits
                // come before the date format and domain fix-ups that read configuration.
                ServiceUtil.Initialise();

                ConfigurationFile.CheckMigration();

                ServiceUtil.InitializeWebHostLimits();

                // Log timestamps use the same DateFormat as the ConfigHelpers extensions.
                Log.SetDateFormat(Customisation.DateFormat);
                ActiveDirectory.PopulateNullDomains();

                ResourceManager.Initialize("zentenix.lapsui.resources");

                // Only an explicit true switches buffering on.
                if (LogSettings.EnableLogBuffering == true)
                {
                    Log.EnableLogBuffering();
                }

                ServiceUtil.PostInitialize();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception during service initialization.", ex);
                // The process exits here, so post-upgrade operations and the web host never run
                // after a failed initialization.
                Environment.Exit(ex.HResult);
            }

            //checks if there are any operations that need to run before management work is started
            PostUpgradeOperations.RunPostUpgradeOperations();

            // Every WebHostConfig setting is copied from the configuration's WebHost class,
            // aliased at the top to keep it apart from zentenix.http.WebHost.
            try
            {
                // standard webhost start
                webHost = new zentenix.http.WebHost(new WebHostConfig(WebHost.ReadHostAddressList())
                {
                    SemaphoreTimeout = WebHost.SemaphoreTimeout,
                    ThreadLimit = WebHost.ThreadLimit,
                    HTTPEnabled = WebHost.HTTPEnabled,
                    HTTPPort = WebHost.HTTPPort,
                    HTTPSEnabled = WebHost.HTTPSEnabled,
                    HTTPSPort = WebHost.HTTPSPort,
                    HostIPAddress = WebHost.HostIPAddress,
                    SessionCookieName = UserSettings.SessionCookieName
                }, typeof(WebRequestHandler.WebRequestHandler));

                // Only an explicit true makes the host enforce Windows integrated authentication.
                if (Security.EnforceWIA == true) webHost.EnforceWIA(true);

                // Both are static settings on the HTTP library, so they apply to every session and
                // request handler in the process.
                zentenix.http.WebHost.SessionTimeoutMinutes = (uint)WebHost.SessionTimeoutMins;
                zentenix.http.RequestHandler.SameSitePolicy = WebHost.SameSitePolicy;

                // The management listener is set up only when remote management is enabled and a
                // positive port is configured.
                if (RemoteManagementClient.RemoteManagementEnabled && 
                    RemoteManagementClient.ManagementPort > 0)
                {
                    //Set configurations for management webhost

                    zentenix.lapsui.remote.common.WebRequestHandler.ManagementRequestHandler.RequestHandlerConfiguration.ManagementPort = RemoteManagementClient.ManagementPort;

                    if (!string.IsNullOrWhiteSpace(RemoteManagementClient.RemoteServerIPs))
                    {
                        // Entries may be split by semicolons or commas and empty ones are dropped,
                        // so "a;;b,c" gives three entries.
                        var ips = RemoteManagementClient.RemoteServerIPs.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                        zentenix.lapsui.remote.common.WebRequestHandler.ManagementRequestHandler.RequestHandlerConfiguration.IPWhitelist = ips.ToList();
                    }

                    // The management exchange (zentenix.lapsui.remote.common) signs and decrypts with this service's key
                    // pair, made on first use, and answers under an ID of its own for this run.
                    if (string.IsNullOrEmpty(RemoteManagementClient.ClientPrivateKey))
                    {
                        // A new key pair is generated only when no private key is held; it is
                        // passed to SetClientKeys and then read back through ClientPrivateKey and
                        // ClientPublicKey below.
                        zentenix.system.Security.PublicKeyInfrastructure.GenerateKeyPair(out string privateKey, out string publicKey);
                        RemoteManagementClient.SetClientKeys(privateKey, publicKey);
                    }
                    EndPoint.PrivateKey = RemoteManagementClient.ClientPrivateKey;
                    EndPoint.PublicKey = RemoteManagementClient.ClientPublicKey;
                    zentenix.lapsui.remote.common.DataTransfer.MessageChainHandler.InitialiseHost(zentenix.system.Security.Encryption.GenerateSalt(32));

                    // Registered before webHost.Start, so requests on the management port are
                    // routed to ManagementRequestHandler instead of the standard handler.
                    webHost.AddPortSpecificHandler(RemoteManagementClient.ManagementPort, typeof(zentenix.lapsui.remote.common.WebRequestHandler.ManagementRequestHandler));
                }

                webHost.Start();
                // Read after Start, so the configuration records whether the host ended up bound
                // with a wildcard.
                if (webHost.UsingWildcard)
                    WebHost.UsingWildcard = true;

                // Worker.EnableLegacyWorkerSystem picks between the two worker systems;
                // ComputerManagementWorker runs in both.
                if (Worker.EnableLegacyWorkerSystem)
                {
                    ManagementWorker.Start();
                    ComputerManagementWorker.Start();
                }
                else
                {
                    OnDemandWorkerManager.Start();
                    ComputerManagementWorker.Start();
                }

                Log.Write("Service Startup Completed.");
            }
            catch (Exception ex)
            {
                // Logged as a warning and flushed before exiting, since Environment.Exit ends the
                // process without running further shutdown code.
                Log.Write("Exception during service startup.", LogCat.Warning, ex);
                Log.Flush();
                System.Environment.Exit(ex.HResult);
            }
        }

        protected override void OnStop()
        {
            Log.Write("Service stop command received.");

            Log.Write("Stopping web host...");
            // The web host stops first, so no further requests arrive while the workers shut down.
            webHost.Stop();

            // Mirrors the branch in OnStart, so the same worker system that was started is
            // stopped.
            if (Worker.EnableLegacyWorkerSystem)
            {
                Log.Write("Stopping Management workers...");
                ManagementWorker.Stop();

                Log.Write("Stopping Computer Management worker...");
                ComputerManagementWorker.Stop();
            }
            else
            {
                Log.Write("Stopping On-Demand Management Worker.");
                OnDemandWorkerManager.Stop();

                Log.Write("Stopping Computer Management worker...");
                ComputerManagementWorker.Stop();
            }

            Log.Write("Stopped service.");
            // Flushed before Log.Stop so the shutdown messages above reach the log file.
            Log.Flush();
            Log.Stop();
        }

        protected override void OnCustomCommand(int command)
        {
            // Forwards to the base class only; no custom command is handled here.
            base.OnCustomCommand(command);
        }

        public static bool IsWebHostListening()
        {
            // Returns false until OnStart has built the host, including when startup failed before
            // construction.
            if (webHost == null) return false;
            return webHost.IsListening();
        }
    }
}
