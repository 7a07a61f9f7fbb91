using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace zentenix.system.Data
{
    public class TimedList<TValue> : IEnumerable<TValue>
    {
        private List<TValue> innerList = new List<TValue>();
        /// <summary>
        /// Items are tracked by equality in both collections, so duplicate values share one entry
        /// and one expiry time.
        /// </summary>
        private Dictionary<TValue, DateTime> expirationRegister = new Dictionary<TValue, DateTime>();

        private readonly object accessorLock = new object();
        private static Random rng = new Random();

        /// <summary>
        /// Sets the default timeout value for any new keys set in the collection.
        /// Defaulst to 30 seconds.
        /// </summary>
        public TimeSpan DefaultTimeout = new TimeSpan(0, 0, 30);


        public TimedList() { }

        public TimedList(TimeSpan defaultTimeout)
        {
            DefaultTimeout = defaultTimeout;
        }

        /// <summary>
        /// Adds a value and resets timeout to the DefaultTimeout setting. Also
        /// will expire any old values.
        /// </summary>
        /// <param name="value">Value to add.</param>
        public void Add(TValue value)
        {
            lock (accessorLock)
            {
                // Adding a value already present only extends its expiry; it does not add a
                // duplicate.
                if (innerList.Contains(value))
                {
                    expirationRegister[value] = DateTime.UtcNow + DefaultTimeout;
                }
                else
                {
                    innerList.Add(value);
                    expirationRegister.Add(value, DateTime.UtcNow + DefaultTimeout);
                }

                // Expiry runs after the add, so a zero or negative timeout removes the item
                // immediately.
                ExpireItems();
            }
        }

        /// <summary>
        /// Adds a value to the list, as well as an expiration date, and expires old values.
        /// </summary>
        /// <param name="value">Value.</param>
        /// <param name="timeout">Time until the value expires.</param>
        public void Add(TValue value, TimeSpan timeout)
        {
            lock (accessorLock)
            {
                if (innerList.Contains(value))
                {
                    expirationRegister[value] = DateTime.UtcNow + timeout;
                }
                else
                {
                    innerList.Add(value);
                    expirationRegister.Add(value, DateTime.UtcNow + timeout);
                }

                ExpireItems();
            }
        }

        /// <summary>
        /// Determines whether a value is valid in the current collection (not expired). 
        /// If the list contains the provided item, the timeout is not reset, but expired
        /// items are purged.
        /// </summary>
        /// <param name="value">Value to check.</param>
        /// <returns>Returns true if the value is valid <c>bool</c> (not expired).</returns>
        public bool Contains(TValue value)
        {
            lock (accessorLock)
            {
                // Remove any expired items before checking.
                ExpireItems();

                // The check allows an item to be valid exactly at its expiry instant, while
                // ExpireItems removes only strictly past times.
                if ((innerList.Contains(value)) &&
                    expirationRegister.ContainsKey(value) &&
                    (expirationRegister[value] >= DateTime.UtcNow))
                {
                    return true;
                }
                else if (innerList.Contains(value))
                {
                    //Expired object.
                    innerList.Remove(value);
                    expirationRegister.Remove(value);
                }

                return false;
            }
        }

        /// <summary>
        /// Removes a value from the timed list.
        /// </summary>
        /// <param name="value">Value to remove.</param>
        public void Remove(TValue value)
        {
            lock (accessorLock)
            {
                innerList.Remove(value);
                expirationRegister.Remove(value);

                ExpireItems();
            }
        }

        /// <summary>
        /// Removes old items from the register and the collection object.
        /// </summary>
        public void ExpireItems()
        {
            lock (accessorLock)
            {
                List<TValue> expiredItems = new List<TValue>();

                // Expired keys are gathered first because removing entries while enumerating the
                // dictionary would throw.
                foreach (var item in expirationRegister)
                {
                    if (item.Value < DateTime.UtcNow)
                    {
                        expiredItems.Add(item.Key);
                    }
                }

                foreach (var key in expiredItems)
                {
                    innerList.Remove(key);
                    expirationRegister.Remove(key);
                }

                expiredItems.Clear();
                expiredItems = null;
            }
        }

        #region IEnumerable
        public IEnumerator<TValue> GetEnumerator()
        {
            // Expiry and a copy of the list are taken under the lock, so enumeration runs over a
            // snapshot that later changes do not affect.
            lock (accessorLock)
            {
                ExpireItems();
                return innerList.ToList().GetEnumerator();
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        #endregion
    }
}
