using System;
using System.Collections.Concurrent;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading;

using zentenix.activedirectory.Connections;
using zentenix.log;

namespace zentenix.activedirectory
{
    /// <summary>
    /// Locates domain controllers and global catalog servers and, while enabled, remembers them so
    /// each connection does not repeat the lookup. A null return means none could be located, and
    /// callers then keep the domain or server they were given.
    /// </summary>
    public static class DomainControllerCache
    {
        private static bool _enabled = true;

        /// <summary>
        /// Keyed by "domain|writable|site" (the global catalog by "GC|site"); the domain part
        /// ignores case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _controllers = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static void EnableDomainControllerCache()
        {
            _enabled = true;
        }

        public static void DisableDomainControllerCache()
        {
            _enabled = false;
            _controllers.Clear();
        }

        /// <summary>
        /// A domain controller of the computer's own domain, found with the process identity.
        /// </summary>
        public static string GetDomainController(bool writable, bool sameSite)
        {
            return GetDomainController(null, null, null, writable, sameSite);
        }

        public static string GetDomainController(string domain, string username, string password, bool writable, bool sameSite)
        {
            return Locate((domain ?? string.Empty) + "|" + writable + "|" + sameSite, () =>
            {
                using (Domain d = string.IsNullOrWhiteSpace(domain) ? Domain.GetComputerDomain() : Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, domain, username, password)))
                {
                    // Every controller of an AD domain is writable except a read-only one, which
                    // the locator never returns first; writable therefore only keys the cache.
                    using (DomainController dc = sameSite && SiteName() != null ? d.FindDomainController(SiteName()) : d.FindDomainController())
                    {
                        return dc.Name;
                    }
                }
            });
        }

        public static string GetGlobalCatalogServer(string username, string password, bool sameSite)
        {
            return Locate("GC|" + sameSite, () =>
            {
                using (Forest forest = Forest.GetForest(new DirectoryContext(DirectoryContextType.Forest, username, password)))
                {
                    using (GlobalCatalog gc = sameSite && SiteName() != null ? forest.FindGlobalCatalog(SiteName()) : forest.FindGlobalCatalog())
                    {
                        return gc.Name;
                    }
                }
            });
        }

        /// <summary>
        /// Binds to every cached controller and drops those that do not answer, so the next
        /// connection locates a working one.
        /// </summary>
        public static void RunDCHealthCheck(DomainQueryConfig config, CancellationToken cancellationToken)
        {
            foreach (string key in _controllers.Keys.ToList())
            {
                if (cancellationToken.IsCancellationRequested || !_controllers.TryGetValue(key, out string server))
                {
                    continue;
                }

                bool gc = key.StartsWith("GC|", StringComparison.Ordinal);
                using (Connections.LDAP ldap = new Connections.LDAP { Username = config.Username, Password = config.Password, EnableSSL = config.LDAPSSLEnabled })
                {
                    ldap.SetServer(server, gc ? (config.LDAPSSLEnabled ? config.LDAPSGlobalCatalogPort_SSL : config.LDAPGlobalCatalogPort) : (config.LDAPSSLEnabled ? config.LDAPPort_SSL : config.LDAPPort));
                    if (ldap.Connect())
                    {
                        Log.Write("Domain controller {0} is healthy.", LogCat.Debug, server);
                    }
                    else
                    {
                        Log.Write("Domain controller {0} did not answer and is removed from the cache.", LogCat.Warning, server);
                        _controllers.TryRemove(key, out _);
                    }
                }
            }
        }

        private static string SiteName()
        {
            try
            {
                using (ActiveDirectorySite site = ActiveDirectorySite.GetComputerSite())
                {
                    return string.IsNullOrWhiteSpace(site.Name) ? null : site.Name;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Locate(string key, Func<string> locate)
        {
            if (_enabled && _controllers.TryGetValue(key, out string cached))
            {
                return cached;
            }

            try
            {
                string server = locate();
                if (_enabled && !string.IsNullOrWhiteSpace(server))
                {
                    _controllers[key] = server;
                }
                return server;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception locating a domain controller ({0}).", ex, key);
                return null;
            }
        }
    }
}
