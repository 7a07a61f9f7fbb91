/*
 * Remembers, for a limited time, that a request succeeded for a container and computer pair, kept
 * apart by whether it was an expiration request. Register stamps the pair with the current UTC
 * time. IsRegistered returns true only while that stamp is newer than CacheTimeoutSeconds ago.
 * Both first purge entries older than the window. Entries live in a ConcurrentDictionary keyed by
 * an integer hash of the combined identifiers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace zentenix.lapsui.service.SessionProperties
{
    internal class JustificationCache
    {
        //Key = hash of container GUID, computer GUID and whether it is an expiration request,
        //Value = timestamp of last sucessful request
        private ConcurrentDictionary<int, DateTime> _cache = new ConcurrentDictionary<int, DateTime>();

        /// <summary>
        /// The window in seconds, 180 by default. Purging and lookup both read this field, so
        /// changing it affects both.
        /// </summary>
        public int CacheTimeoutSeconds = 180;

        private int GetDeviceHash(string containerGuid, string computerGuid, bool isExpirationRequest)
        {
            // Nulls become empty strings so the key string can still be formatted. For example,
            // null, "abc", false becomes "/abc/False".
            if (containerGuid == null) { containerGuid = ""; }
            if (computerGuid == null) { computerGuid = ""; }

            string combinedString = String.Format("{0}/{1}/{2}", containerGuid, computerGuid, isExpirationRequest);
            return combinedString.GetHashCode();
        }

        private void ClearAgedEntries()
        {
            if (_cache.Count == 0) { return; }
            List<int> expiredKeyCollection = new List<int>();
            foreach (KeyValuePair<int, DateTime> entry in _cache)
            {
                // With a 180 s timeout, an entry stamped 200 s ago is older than now minus 180 s
                // and is collected. Keys are gathered first and removed afterwards.
                if (entry.Value < DateTime.UtcNow.AddSeconds(0 - CacheTimeoutSeconds)) { expiredKeyCollection.Add(entry.Key); }
            }

            if (expiredKeyCollection.Count == 0) { return; }

            DateTime wasSet;
            foreach (int key in expiredKeyCollection)
            {
                _cache.TryRemove(key, out wasSet);
            }
        }

        public void Register(string containerGuid, string computerGuid, bool isExpirationRequest = false)
        {
            ClearAgedEntries();
            int uniqueDeviceId = GetDeviceHash(containerGuid, computerGuid, isExpirationRequest);
            // A repeat registration overwrites the stamp with the current time, which restarts the
            // window.
            _cache.AddOrUpdate(uniqueDeviceId, DateTime.UtcNow, (key, oldvalue) => { return DateTime.UtcNow; });
        }

        public bool IsRegistered(string containerGuid, string computerGuid, bool isExpirationRequest = false)
        {
            ClearAgedEntries();
            if (_cache.Count == 0) { return false; }

            int uniqueDeviceId = GetDeviceHash(containerGuid, computerGuid, isExpirationRequest);
            DateTime result = DateTime.MinValue;
            if (_cache.TryGetValue(uniqueDeviceId, out result))
            {
                // Only a stamp strictly newer than the cutoff counts as registered.
                if (result > DateTime.UtcNow.AddSeconds(0 - CacheTimeoutSeconds)) { return true; }
            }

            return false;
        }
    }
}
