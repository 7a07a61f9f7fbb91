/*
 * Daily worker that checks whether the local firewall has inbound rules for the web host's enabled
 * HTTP and HTTPS ports. If the firewall reports itself disabled, the worker logs that and stops.
 * Otherwise it queries each enabled port against the service executable and logs a warning when
 * the result is NoMatch. Any exception is logged, and the run still counts as finished for
 * scheduling.
 */
using zentenix.lapsui.configuration;
using zentenix.log;
using System;
using System.Threading;
using Network = zentenix.system.Network;

namespace zentenix.lapsui.service.Management.Workers
{
    /// <summary>
    /// Daily Check To Ensure Firewall Is Not Blocking Traffic
    /// </summary>
    internal class FirewallCheck : ManagementWorkerTask
    {
        public override string Name => "Firewall Check";

        public override string Key => "FirewallCheck";

        public FirewallCheck() : base()
        {
            // Because the frequency is a whole number of days and a desired start time is set, the
            // base scheduler puts each later run at 05:30 one day on, however long the check
            // takes.
            ExecuteFrequencyMins = 1440; // 1 day
            StartupDelayMins = 5; // Five minutes

            // Run at 5:30 am, every day, +/- 2 hours
            DesiredStartTime = new TimeSpan(5, 30, 0);
            // At startup, if 05:30 has passed by fewer whole hours than this value, the worker
            // runs after StartupDelayMins. Started at 06:45 it is 1 h 15 m late, which counts as 1
            // hour, so it runs within minutes. Started at 08:00 it is 2 hours late, so it waits
            // until 05:30 the next day.
            DesiredStartTimeTolerance = 2;
        }

        protected override void RunWorkerTask(CancellationToken cancellationToken)
        {
            WorkerLog("Initiating daily firewall status check...", LogCat.Notice);
            try
            {
                Network.Firewall firewall = new Network.Firewall();

                if (firewall.IsFirewallEnabled() == false)
                {
                    WorkerLog("Firewall does not appear to be enabled.", LogCat.Notice);
                    // Returning here skips the finished message, but RunTask still schedules the
                    // next run.
                    return;
                }
                else
                {
                    if (WebHost.HTTPEnabled)
                    {
                        WorkerLog("Checking for a rule allowing port {0}.", LogCat.Notice, WebHost.HTTPPort);
                        // Only a NoMatch result is reported; any other result passes without a log
                        // entry.
                        Network.Firewall.FirewallCheckResult result = firewall.CheckFirewallPort(WebHost.HTTPPort, "zentenix.lapsui.service.pro.exe");
                        if (result == Network.Firewall.FirewallCheckResult.NoMatch)
                            WorkerLog("No inbound firewall rules could be found for port {0}.", LogCat.Warning, WebHost.HTTPPort);
                    }

                    if (WebHost.HTTPSEnabled)
                    {
                        WorkerLog("Checking for a rule allowing port {0}.", LogCat.Notice, WebHost.HTTPSPort);
                        Network.Firewall.FirewallCheckResult result = firewall.CheckFirewallPort(WebHost.HTTPSPort, "zentenix.lapsui.service.pro.exe");
                        if (result == Network.Firewall.FirewallCheckResult.NoMatch)
                            WorkerLog("No inbound firewall rules could be found for port {0}.", LogCat.Warning, WebHost.HTTPSPort);
                    }
                }

                WorkerLog("Finished daily firewall status check.", LogCat.Notice);
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception when checking Firewall status.", ex);
            }
        }
    }
}
