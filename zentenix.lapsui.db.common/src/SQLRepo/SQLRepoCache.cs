/*
 * Loads the text of embedded .sql resources from one named assembly into a process-wide dictionary
 * and serves it by key. The key is the resource name with the resourcePath prefix cut off.
 * LoadCache must run before GetCachedResource can find anything.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace zentenix.lapsui.db.common.SQLRepo
{
    public static class SQLRepoCache
    {
        public static void LoadCache(string assemblyName, string resourcePath)
        {
            // Only the first call loads anything; later calls return at once, even with a
            // different assembly or path.
            if (_cacheLoaded) return;

            Assembly assembly = null;

            try
            {
                assembly = Assembly.Load(assemblyName);
            }
            catch (Exception)
            {
                throw;
            }

            string[] resourceNames = assembly.GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                if (resourceName.EndsWith(".sql") && resourceName.Length > 40)
                {
                    // The key drops as many leading characters as resourcePath has, so each
                    // matching resource name is expected to begin with that prefix.
                    var key = resourceName.Substring(resourcePath.Length);
                    using (var stream = assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        string value = reader.ReadToEnd();
                        // If two resources yield the same key, TryAdd keeps the first text and
                        // silently skips the second.
                        _cache.TryAdd(key, value);
                    }
                }
            }
            _cacheLoaded = true;
        }

        public static string GetCachedResource(string key)
        {
            // A key that was never loaded, or any key asked for before LoadCache, raises
            // KeyNotFoundException with the key in its message.
            if (!_cache.ContainsKey(key))
                throw new KeyNotFoundException("Key not found: " + key);

            return _cache[key];
        }

        private static bool _cacheLoaded = false;

        private static readonly ConcurrentDictionary<string, string> _cache = new ConcurrentDictionary<string, string>();
    }
}
