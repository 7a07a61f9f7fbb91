/*
 * Queries Windows Firewall through COM objects created from ProgIDs. It reports whether the
 * current profile has the firewall switched on, and whether an inbound, non-UDP rule opens a given
 * port for a named application. Both methods log what they find and turn any exception into a
 * fallback value instead of throwing: false for the status check and Error for the port check. The
 * port check walks every rule and skips those that do not apply. It remembers the first blocking
 * or disabled match until a rule that is enabled, allowing and for the right application ends the
 * search.
 */
using zentenix.log;
using NetFwTypeLib;
using System;
using System.Linq;

namespace zentenix.system.Network
{
    using log = zentenix.log.Log;

    public class Firewall
    {
        /// <summary>
        /// Error has the value zero, so a default-initialised result reads as Error.
        /// </summary>
        public enum FirewallCheckResult
        {
            Error = 0,
            RuleEnabled = 1,
            RuleNotFound = 2,
            /// <summary>
            /// NoMatch is an alias with the same value as RuleNotFound, so the two compare equal.
            /// </summary>
            NoMatch = RuleNotFound,
            RuleDisabled = 3,
            NotAllowed = 4
        };

        public bool IsFirewallEnabled()
        {
            log.Write("Checking if firewall is enabled.", LogCat.Debug);
            try
            {
                // Any failure lands in the catch and reports false, including a ProgID that cannot
                // be resolved, so false does not prove the firewall is off.
                INetFwMgr mgr = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
                return mgr.LocalPolicy.CurrentProfile.FirewallEnabled;
            }
            catch (Exception ex)
            {
                log.WriteException("Exception checking firewall status.", ex);
                return false;
            }
        }

        public FirewallCheckResult CheckFirewallPort(Int32 portNumber, String applicationName)
        {
            try
            {
                log.Write("Checking for enabled firewall rule allowing incoming requests on port {0}.", LogCat.Information, portNumber);
                INetFwPolicy2 policy = (INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                // Starts as RuleNotFound and moves to NotAllowed or RuleDisabled only on the first
                // such matching rule. It becomes RuleEnabled only when a rule passes every check.
                FirewallCheckResult result = FirewallCheckResult.RuleNotFound;
                if (policy.Rules == null || policy.Rules.Count == 0)
                {
                    log.Write("No firewall rules found.", LogCat.Information);
                    return result;
                }
                foreach (INetFwRule rule in policy.Rules)
                {
                    // Only inbound rules count. Any protocol other than UDP passes, and rules
                    // whose LocalPorts text is blank are skipped.
                    if (rule.Direction != NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN) continue; // rule does not apply to incoming packets.
                    if (rule.Protocol == (int)NET_FW_RULE_PROTOCOL_.NET_FW_PROTOCOL_UDP) continue; // protocol is UDP
                    if (string.IsNullOrWhiteSpace(rule.LocalPorts)) continue; // rule does not apply to specific local ports

                    // Ports are matched by exact text for each comma-separated entry. For port
                    // 8085, "80, 8085" matches, but a range such as "8000-9000" does not.
                    String[] rulePorts = rule.LocalPorts.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
                    if (rulePorts == null || rulePorts.Length == 0) continue; // no rule ports?
                    if (!rulePorts.Contains(portNumber.ToString())) continue; // rule does not apply to our port number

                    // the rule applies to packets coming in to our port according to the properties we have checked.
                    log.Write("Firewall rule found for port {0} in rule {1} (ports {2}).", LogCat.Information, portNumber, rule.Name, rule.LocalPorts);

                    // check the rule action next.
                    if (rule.Action != NET_FW_ACTION_.NET_FW_ACTION_ALLOW)
                    {
                        log.Write("Firewall rule {0} is not set to allow connections!", LogCat.Warning, rule.Name);
                        // Only the first problem rule sets the fallback result. A disabled rule
                        // followed by a blocking one still yields RuleDisabled.
                        if (result == FirewallCheckResult.RuleNotFound) result = FirewallCheckResult.NotAllowed;
                        continue;
                    }

                    // check if the rule is enabled next.
                    if (!rule.Enabled)
                    {
                        log.Write("Firewall rule {0} is disabled!", LogCat.Warning, rule.Name);
                        if (result == FirewallCheckResult.RuleNotFound) result = FirewallCheckResult.RuleDisabled;
                        continue;
                    }

                    // the rule may specify a service or application name.
                    if (!string.IsNullOrWhiteSpace(rule.serviceName))
                    {
                        log.Write("Firewall Rule Service Name: {0}", LogCat.Debug, rule.serviceName);
                    }
                    if (!string.IsNullOrWhiteSpace(rule.ApplicationName))
                    {
                        log.Write("Firewall Rule Application Name: {0}", LogCat.Information, rule.ApplicationName);
                        // This is a case-insensitive suffix match, so a rule path ending in
                        // svc.exe matches applicationName svc.exe. A rule with no application name
                        // is accepted for any program, and a null applicationName throws here and
                        // yields Error.
                        if (!rule.ApplicationName.EndsWith(applicationName, System.StringComparison.OrdinalIgnoreCase))
                        {
                            log.Write("Firewall Rule is for another application so does not apply to this product.", LogCat.Information);
                            continue;
                        }
                    }

                    // if we get here, this passed all the checks and the firewall should be open.
                    result = FirewallCheckResult.RuleEnabled;
                    log.Write("Firewall appears to allow port {0}.", LogCat.Information, portNumber);
                    // Stops at the first rule that passes every check, so later rules are neither
                    // examined nor logged.
                    break;
                }
                return result;
            }
            catch (Exception ex)
            {
                log.WriteException("Exception checking firewall rule for port {0}.", ex, portNumber);
                // Any COM or enumeration failure is reported as Error, which is kept distinct from
                // a missing rule.
                return FirewallCheckResult.Error;
            }
        }
    }
}
