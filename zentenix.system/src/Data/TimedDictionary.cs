using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.system.Data
{
    public class TimedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Both dictionaries always hold the same keys, and every add or remove updates both.
        /// </summary>
        private Dictionary<TKey, TValue> innerDictionary = new Dictionary<TKey, TValue>();
        private Dictionary<TKey, DateTime> expirationRegister = new Dictionary<TKey, DateTime>();

        private readonly object accessorLock = new object();
        private static Random rng = new Random();

        /// <summary>
        /// Sets the default timeout value for any new keys set in the collection.
        /// Defaulst to 30 seconds.
        /// </summary>
        public TimeSpan DefaultTimeout = new TimeSpan(0, 0, 30);

        /// <summary>
        /// Gets a value by its key.
        /// </summary>
        /// <param name="i">Key of desired var.</param>
        /// <returns>Returns value of desired var.</returns>
        /// <exception cref="KeyNotFoundException">Throws exception if key not found.</exception>
        public TValue this[TKey i]
        {
            get
            {
                // Expired keys throw KeyNotFoundException just like missing ones.
                if (!TryGetValue(i, out TValue value))
                {
                    throw new KeyNotFoundException($"The key {i} could not be found in the collection.");
                }
                return value;
            }

            set
            {
                // The setter adds or overwrites, and always resets the expiry to DefaultTimeout.
                SetValue(i, value, DefaultTimeout);
            }
        }

        public TimedDictionary() { }

        public TimedDictionary(TimeSpan defaultTimeout)
        {
            DefaultTimeout = defaultTimeout;
        }

        /// <summary>
        /// Returns keys in collection.
        /// </summary>
        public Dictionary<TKey, TValue>.KeyCollection Keys
        {
            get
            {
                // A snapshot taken under the lock is returned, so later changes do not show
                // through it.
                lock (accessorLock)
                {
                    ExpireItems();

                    return new Dictionary<TKey, TValue>(innerDictionary).Keys;
                }
            }
        }

        /// <summary>
        /// Returns values in collection.
        /// </summary>
        public Dictionary<TKey, TValue>.ValueCollection Values
        {
            get
            {
                lock (accessorLock)
                {
                    ExpireItems();

                    return new Dictionary<TKey, TValue>(innerDictionary).Values;
                }
            }
        }

        /// <summary>
        /// Safely retrieve a value by its key.
        /// </summary>
        /// <param name="key">Key for desired value.</param>
        /// <param name="value">Value matching key.</param>
        /// <returns>Returns true if the value for the requested key exists in the register.</returns>
        public bool TryGetValue(TKey key, out TValue value)
        {
            value = default;

            lock (accessorLock)
            {
                ExpireItems();

                if (innerDictionary.ContainsKey(key))
                {
                    // ExpireItems has already run, so this only catches an entry that expired in
                    // between.
                    if (expirationRegister[key] < DateTime.UtcNow)
                    {
                        innerDictionary.Remove(key);
                        expirationRegister.Remove(key);
                        return false;
                    }

                    value = innerDictionary[key];
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Retrieves a random value from the collection. Useful for
        /// retrieving a random string valuefrom the list, or retrieving
        /// a random object from the collection.
        /// </summary>
        /// <param name="value">Random value from the collection.</param>
        /// <returns>True if a value is retrieved.</returns>
        public bool TryGetRandomValue(out TValue value)
        {
            value = default;
            
            lock (accessorLock)
            {
                // The count is checked before expiry, so a collection with only expired entries
                // goes on to Next(0, 0), which returns 0; ElementAt then throws and false comes
                // back.
                if (innerDictionary.Count == 0)
                {
                    // Empty collection.
                    return false;
                }

                ExpireItems();

                try
                {
                    var key = rng.Next(0, innerDictionary.Count);
                    // ElementAt walks the dictionary, so this costs time linear in the count.
                    value = innerDictionary.ElementAt(key).Value;
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets a new value (or overwrites an existing value) and resets the expiration timers.
        /// </summary>
        /// <param name="key">Key for desired value.</param>
        /// <param name="value">Value matching key.</param>
        /// <param name="timeout">Timeout for setting key.</param>
        public void SetValue(TKey key, TValue value, TimeSpan timeout)
        {
            lock (accessorLock)
            {
                ExpireItems();

                if (innerDictionary.ContainsKey(key))
                {
                    // Replace object.
                    innerDictionary[key] = value;
                    expirationRegister[key] = DateTime.UtcNow + timeout;
                }
                else
                {
                    innerDictionary.Add(key, value);
                    expirationRegister.Add(key, DateTime.UtcNow + timeout);
                }
            }
        }

        /// <summary>
        /// Checks to see if the dictionary contains the specified key.
        /// </summary>
        /// <param name="key">Key to check.</param>
        /// <returns>True if key exists.</returns>
        public bool ContainsKey(TKey key)
        {
            lock (accessorLock)
            {
                ExpireItems();

                if (innerDictionary.ContainsKey(key))
                {
                    if (expirationRegister[key] < DateTime.UtcNow)
                    {
                        innerDictionary.Remove(key);
                        expirationRegister.Remove(key);
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Adds a value to the dictionary and sets the expiration time.
        /// </summary>
        /// <param name="key">Key to store object under.</param>
        /// <param name="value">Value to store.</param>
        public void Add(TKey key, TValue value)
        {
            lock (accessorLock)
            {
                // Add throws on an existing key; expired entries are purged before the add.
                ExpireItems();
                innerDictionary.Add(key, value);
                expirationRegister.Add(key, DateTime.UtcNow + DefaultTimeout);

                ExpireItems();
            }
        }

        /// <summary>
        /// Adds a value to the dictionary and sets the expiration time.
        /// </summary>
        /// <param name="key">Key to store object under.</param>
        /// <param name="value">Value to store.</param>
        /// <param name="timeout">Time until the value expires.</param>
        public void Add(TKey key, TValue value, TimeSpan timeout)
        {
            lock (accessorLock)
            {
                ExpireItems();
                innerDictionary.Add(key, value);
                expirationRegister.Add(key, DateTime.UtcNow + timeout);

                ExpireItems();
            }
        }

        /// <summary>
        /// Adds a value to the dictionary and sets the expiration time. Overwrites value if it exists.
        /// </summary>
        /// <param name="key">Key to store object under.</param>
        /// <param name="value">Value to store.</param>
        public void TryAdd(TKey key, TValue value)
        {
            lock (accessorLock)
            {
                ExpireItems();

                // The lock is re-entrant, so the nested ContainsKey and Add calls on this thread
                // do not deadlock.
                if (ContainsKey(key))
                {
                    innerDictionary[key] = value;
                    expirationRegister[key] = DateTime.UtcNow + DefaultTimeout;
                }
                else
                {
                    Add(key, value);
                }
            }
        }

        /// <summary>
        /// Adds a value to the dictionary and sets the expiration time. Overwrites value if it exists.
        /// </summary>
        /// <param name="key">Key to store object under.</param>
        /// <param name="value">Value to store.</param>
        /// <param name="timeout">Time until the value expires.</param>
        public void TryAdd(TKey key, TValue value, TimeSpan timeout)
        {
            lock (accessorLock)
            {
                ExpireItems();

                if (ContainsKey(key))
                {
                    innerDictionary[key] = value;
                    expirationRegister[key] = DateTime.UtcNow + timeout;
                }
                else
                {
                    Add(key, value, timeout);
                }
            }
        }

        /// <summary>
        /// Removes a value associated with the key from the current collection.
        /// </summary>
        /// <param name="key">Key of desired value.</param>
        public void Remove(TKey key)
        {
            lock (accessorLock)
            {
                // An expired key is already removed by ContainsKey, so returning early loses
                // nothing.
                if (!ContainsKey(key))
                {
                    return;
                }
                
                innerDictionary.Remove(key);
                expirationRegister.Remove(key);
            }
        }

        /// <summary>
        /// Removes old items from the register and the collection object.
        /// </summary>
        public void ExpireItems()
        {
            lock (accessorLock)
            {
                List<TKey> expiredItems = new List<TKey>();

                foreach (var item in expirationRegister)
                {
                    if (item.Value < DateTime.UtcNow)
                    {
                        expiredItems.Add(item.Key);
                    }
                }

                foreach (var key in expiredItems)
                {
                    innerDictionary.Remove(key);
                    expirationRegister.Remove(key);
                }

                expiredItems.Clear();
                expiredItems = null;
            }
        }


        #region IEnumerable

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Enumeration runs over a snapshot taken under the lock.
            lock (accessorLock)
            {
                ExpireItems();
                return innerDictionary.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        #endregion


    }
    
}
