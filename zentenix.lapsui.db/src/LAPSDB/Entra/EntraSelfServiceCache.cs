/*
 * Keeps a per-user, per-tenant SQLite cache of device entries that expire by age. The Refresh
 * overloads write rows, stamping each with the current UTC time as ticks. The Get overloads and
 * Exists read back only rows younger than a cut-off in minutes. Writes are upserts keyed on user,
 * tenant and DeviceID, so a rewrite updates an existing row rather than duplicating it. The list
 * form of Refresh first deletes the pair's rows through Delete and may split the list into
 * batches, each inserted as one multi-row statement on its own connection.
 */
using zentenix.log;
using zentenix.lapsui.db.common;
using zentenix.system.ExtensionMethods;
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Entra
{
    [DatabaseAttr(Version: 3, Order: 1)]
    public class EntraSelfServiceCache : IDatabaseTable
    {
        /// <summary>
        /// Bit flags stored in the Flags column as a 64-bit integer. The upper-case members are
        /// aliases with the same values as the mixed-case ones, so either spelling compares equal.
        /// </summary>
        [Flags]
        public enum CacheFlags
        {
            None = 0,
            Owned = 1,
            /// <summary>
            /// OWNED matches Owned (1), OWNED_EXPLICIT matches AuthorisationRequired (4) and
            /// OWNED_COMPUTERS matches JustificationRequired (2).
            /// </summary>
            OWNED = Owned, OWNED_EXPLICIT = AuthorisationRequired, OWNED_COMPUTERS = JustificationRequired, // zentenix.lapsui.entra's spellings
            JustificationRequired = 2,
            AuthorisationRequired = 4
        }
        public long ESSCID { get; set; }
        public long UserID { get; set; }
        public long TenantID { get; set; }
        public string UniqueID { get; set; }
        public string DeviceID { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// When read back this is built from stored ticks, which Refresh writes from
        /// DateTime.UtcNow. Refresh ignores the value set on an item passed to it.
        /// </summary>
        public DateTime WhenRegistered { get; set; }
        public CacheFlags Flags { get; set; }

        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // The UNIQUE(UserID, TenantID, DeviceID) constraint is the conflict target of the
                // upserts in Refresh, so changing it means changing those statements too. Rows are
                // removed by cascade when their User or EntraTenant row is deleted. WhenRegistered
                // holds DateTime ticks, not a date string.
                command.CommandText = "CREATE TABLE IF NOT EXISTS EntraSelfServiceCache (ESSCID INTEGER PRIMARY KEY AUTOINCREMENT, UserID INTEGER NOT NULL, TenantID INTEGER NOT NULL, " +
                    "UniqueID VARCHAR(1000) NOT NULL, DeviceID VARCHAR(1000) NOT NULL, DisplayName VARCHAR(1000) NOT NULL, WhenRegistered INTEGER NOT NULL, " +
                    "Flags INTEGER NOT NULL, FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, FOREIGN KEY (TenantID) REFERENCES EntraTenant (TID) ON DELETE CASCADE, UNIQUE(UserID, TenantID, DeviceID) ); ";
                command.ExecuteNonQuery();
            }
        }
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion) { }
        public void Dump() { }
        /// <summary>
        /// Returns true when the user has at least one row, in any tenant, registered after now
        /// minus maximumAgeInMins. With the default 60, a row written 59 minutes ago counts and one
        /// written 61 minutes ago does not; with 0 the cut-off is the current instant.
        /// </summary>
        public static bool Exists(long userId, long maximumAgeInMins = 60)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT COUNT(1) FROM EntraSelfServiceCache WHERE UserID = $userId AND WhenRegistered > $cutoffDate";
                    command.Parameters.AddWithValue("$userId", userId);
                    DateTime cutoffDate = DateTime.UtcNow.AddMinutes(-maximumAgeInMins);
                    // Compared as ticks because Refresh stores WhenRegistered as UtcNow.Ticks, so
                    // both sides are UTC tick counts.
                    command.Parameters.AddWithValue("$cutoffDate", cutoffDate.Ticks);
                    Int64 val = (Int64)command.ExecuteScalar();
                    return (val > 0);
                }
            }
        }
        /// <summary>
        /// The deviceId argument is matched against the UniqueID column, not DeviceID. Returns only
        /// the first matching row, or null when no fresh row exists.
        /// </summary>
        public static EntraSelfServiceCache Get(long userId, string deviceId, long maximumAgeInMins = 60)
        {
            Log.Write($"Getting Entra Self Service Cache entry for user {userId} and device {deviceId}. Maximum age: {maximumAgeInMins} minutes.", LogCat.OPERATION);
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // No ORDER BY, so if several rows match, which one is returned is up to
                    // SQLite.
                    command.CommandText = "SELECT ESSCID, UserID, TenantID, UniqueID, DeviceID, DisplayName, WhenRegistered, Flags FROM EntraSelfServiceCache WHERE UserID = $userId AND UniqueID = $deviceId AND WhenRegistered > $cutoffDate";
                    command.Parameters.AddWithValue("$userId", userId);
                    command.Parameters.AddWithValue("$deviceId", deviceId);
                    DateTime cutoffDate = DateTime.UtcNow.AddMinutes(-maximumAgeInMins);
                    command.Parameters.AddWithValue("$cutoffDate", cutoffDate.Ticks);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(command.ExecuteReader()))
                    {
                        if (reader.Read())
                        {
                            return new EntraSelfServiceCache()
                            {
                                ESSCID = reader.SafeGetInt64(0),
                                UserID = reader.SafeGetInt64(1),
                                TenantID = reader.SafeGetInt64(2),
                                UniqueID = reader.SafeGetString(3),
                                DeviceID = reader.SafeGetString(4),
                                DisplayName = reader.SafeGetString(5),
                                WhenRegistered = new DateTime(reader.SafeGetInt64(6)),
                                Flags = (CacheFlags)reader.SafeGetInt64(7)
                            };
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Returns every fresh row for the user across all tenants. With no match the list is
        /// empty, never null.
        /// </summary>
        public static IReadOnlyList<EntraSelfServiceCache> Get(long userId, long maximumAgeInMins = 60)
        {
            Log.Write($"Getting Entra Self Service Cache entries for user {userId}. Maximum age: {maximumAgeInMins} minutes.", LogCat.OPERATION);
            List<EntraSelfServiceCache> results = new List<EntraSelfServiceCache>();
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT ESSCID, UserID, TenantID, UniqueID, DeviceID, DisplayName, WhenRegistered, Flags FROM EntraSelfServiceCache WHERE UserID = $userId AND WhenRegistered > $cutoffDate";
                    command.Parameters.AddWithValue("$userId", userId);
                    DateTime cutoffDate = DateTime.UtcNow.AddMinutes(-maximumAgeInMins);
                    command.Parameters.AddWithValue("$cutoffDate", cutoffDate.Ticks);
                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(command.ExecuteReader()))
                    {
                        while (reader.Read())
                        {
                            EntraSelfServiceCache item = new EntraSelfServiceCache()
                            {
                                ESSCID = reader.SafeGetInt64(0),
                                UserID = reader.SafeGetInt64(1),
                                TenantID = reader.SafeGetInt64(2),
                                UniqueID = reader.SafeGetString(3),
                                DeviceID = reader.SafeGetString(4),
                                DisplayName = reader.SafeGetString(5),
                                WhenRegistered = new DateTime(reader.SafeGetInt64(6)),
                                Flags = (CacheFlags)reader.SafeGetInt64(7)
                            };
                            results.Add(item);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Removes every row for the user in this tenant whatever its age; other tenants' rows for
        /// the same user stay.
        /// </summary>
        public static void Delete(long userId, long tenantId)
        {
            Log.Write($"Deleting Entra Self Service Cache for UserID {userId}", LogCat.OPERATION);
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "DELETE FROM EntraSelfServiceCache WHERE UserID = $userId AND TenantID = $tenantId";
                    command.Parameters.AddWithValue("$userId", userId);
                    command.Parameters.AddWithValue("$tenantId", tenantId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Replaces the pair's cache: clearFirst is true, so old rows are deleted even when
        /// cacheItems is empty, and the call then returns true.
        /// </summary>
        public static bool Refresh(long userId, long tenantId, List<EntraSelfServiceCache> cacheItems, int maxBatchSize = 50)
        {
            return Refresh(userId, tenantId, cacheItems, maxBatchSize, true);
        }

        /// <summary>
        /// The recursive batch calls pass clearFirst false so that each batch does not wipe the
        /// rows written by the batches before it.
        /// </summary>
        private static bool Refresh(long userId, long tenantId, List<EntraSelfServiceCache> cacheItems, int maxBatchSize, bool clearFirst)
        {
            // clear the cache first
            if (clearFirst) { Delete(userId, tenantId); }

            // now batch the write operations into multiple requests if we hit the max batch size
            if (cacheItems.Count == 0) { return true; }
            Log.Write($"Refreshing Entra Self Service Cache for UserID {userId}, TenantID {tenantId} with {cacheItems.Count} items.", LogCat.OPERATION);
            // Lists no longer than maxBatchSize skip this and go straight to the single INSERT
            // below.
            if (cacheItems.Count > maxBatchSize)
            {
                IEnumerable<List<EntraSelfServiceCache>> batches = cacheItems.Split(maxBatchSize);
                foreach (var batch in batches)
                {
                    // The recursive call passes 50 as its own limit, so with maxBatchSize 120 a
                    // batch of 120 is split again inside that call into 50, 50 and 20.
                    if (batch == null || batch.Count == 0) continue;
                    // Guards against Split returning a chunk larger than asked for, and aborts the
                    // whole refresh rather than inserting it.
                    if (batch.Count > maxBatchSize)
                    {
                        Log.Write($"Entra Self Service Cache Refresh operation batch size exceeded maximum batch size.", LogCat.FAILURE);
                        return false;
                    }
                    // A false here can follow batches already written, because each batch runs on
                    // its own connection with no enclosing transaction, and the delete has already
                    // happened.
                    if (!Refresh(userId, tenantId, batch, 50, false))
                    {
                        Log.Write($"Entra Self Service Cache Refresh operation failed on batch starting {batch[0].DeviceID}.", LogCat.FAILURE);
                        return false;
                    }
                }
                return true;
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "INSERT INTO EntraSelfServiceCache (UserID, TenantID, UniqueID, DeviceID, DisplayName, WhenRegistered, Flags) VALUES ";
                    // Counts only accepted items, so parameter suffixes stay contiguous. For items
                    // A valid, B mismatched, C valid, the parameters are _0 for A and _1 for C,
                    // and the VALUES list has two tuples.
                    int validCacheItemCount = 0;
                    foreach (EntraSelfServiceCache cacheItem in cacheItems)
                    {
                        // validate inputs
                        if (cacheItem.UserID != userId || cacheItem.TenantID != tenantId) 
                        { 
                            Log.Write("Entra Self Service Cache Item Mismatch: UserID or TenantID does not match the parameters supplied to Refresh()", LogCat.FAILURE);
                            continue; 
                        }
                        if (String.IsNullOrWhiteSpace(cacheItem.DeviceID) || String.IsNullOrWhiteSpace(cacheItem.UniqueID) || String.IsNullOrWhiteSpace(cacheItem.DisplayName))
                        {
                            Log.Write("Entra Self Service Cache Item Skipped: required value is null or blank.", LogCat.FAILURE);
                            continue;
                        }
                        // The comma is added only before the second and later tuples, which is why
                        // the counter and not the loop position is checked.
                        if (validCacheItemCount > 0) { command.CommandText += ", "; }
                        command.Parameters.AddWithValue($"$userId_{validCacheItemCount}", userId);
                        command.Parameters.AddWithValue($"$tenantId_{validCacheItemCount}", tenantId);
                        command.Parameters.AddWithValue($"$uniqueId_{validCacheItemCount}", cacheItem.UniqueID);
                        command.Parameters.AddWithValue($"$deviceId_{validCacheItemCount}", cacheItem.DeviceID);
                        command.Parameters.AddWithValue($"$displayName_{validCacheItemCount}", cacheItem.DisplayName);
                        // Every row gets the write time, not the item's WhenRegistered, so the age
                        // filters in Get and Exists measure from the last refresh.
                        command.Parameters.AddWithValue($"$whenRegistered_{validCacheItemCount}", DateTime.UtcNow.Ticks);
                        command.Parameters.AddWithValue($"$flags_{validCacheItemCount}", (long)cacheItem.Flags);
                        command.CommandText += $"($userId_{validCacheItemCount}, $tenantId_{validCacheItemCount}, $uniqueId_{validCacheItemCount}, $deviceId_{validCacheItemCount}, $displayName_{validCacheItemCount}, $whenRegistered_{validCacheItemCount}, $flags_{validCacheItemCount}) ";
                        validCacheItemCount++;
                    }
                    // Returns false with no statement run when every item was rejected. The caller
                    // in the batch loop then stops the refresh.
                    if (validCacheItemCount == 0) { return false; } // nothing to do
                    // On a duplicate (UserID, TenantID, DeviceID), only DisplayName,
                    // WhenRegistered and Flags are overwritten; the row keeps its ESSCID and
                    // UniqueID.
                    command.CommandText += "ON CONFLICT(UserID, TenantID, DeviceID) DO UPDATE SET DisplayName = excluded.DisplayName, WhenRegistered = excluded.WhenRegistered, Flags = excluded.Flags;";
                    int val = command.ExecuteNonQuery();
                    // ExecuteNonQuery counts both inserted and upsert-updated rows, so true means
                    // at least one row was written.
                    return val > 0;
                }
            }
        }

        /// <summary>
        /// Single-item upsert without a prior delete. A null item, a user or tenant mismatch, or a
        /// blank DeviceID, UniqueID or DisplayName returns false with nothing written.
        /// </summary>
        public static bool Refresh(long userId, long tenantId, EntraSelfServiceCache cacheItem)
        {
            if (cacheItem == null) return false;
            Log.Write($"Refreshing Entra Self Service Cache for UserID {userId}, TenantID {tenantId} with device {cacheItem.DeviceID}", LogCat.OPERATION);
            if (cacheItem.UserID != userId || cacheItem.TenantID != tenantId)
            {
                Log.Write($"Entra Self Service Cache Item Mismatch: UserID or TenantID does not match the parameters supplied to Refresh()", LogCat.FAILURE);
                return false;
            }
            if (String.IsNullOrWhiteSpace(cacheItem.DeviceID) || String.IsNullOrWhiteSpace(cacheItem.UniqueID) || String.IsNullOrWhiteSpace(cacheItem.DisplayName))
            {
                Log.Write($"Entra Self Service Cache Item Skipped: required value is null or blank.", LogCat.FAILURE);
                return false;
            }
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // insert or update if existing
                    command.CommandText = "INSERT INTO EntraSelfServiceCache (UserID, TenantID, UniqueID, DeviceID, DisplayName, WhenRegistered, Flags) VALUES " +
                        $"($userId, $tenantId, $uniqueId, $deviceId, $displayName, $whenRegistered, $flags)" +
                        $" ON CONFLICT(UserID, TenantID, DeviceID) DO UPDATE SET DisplayName = excluded.DisplayName, WhenRegistered = excluded.WhenRegistered, Flags = excluded.Flags;";
                    command.Parameters.AddWithValue($"$userId", userId);
                    command.Parameters.AddWithValue($"$tenantId", tenantId);
                    command.Parameters.AddWithValue($"$uniqueId", cacheItem.UniqueID);
                    command.Parameters.AddWithValue($"$deviceId", cacheItem.DeviceID);
                    command.Parameters.AddWithValue($"$displayName", cacheItem.DisplayName);
                    // As in the batch form, the stored time is the moment of writing, which
                    // restarts the entry's age.
                    command.Parameters.AddWithValue($"$whenRegistered", DateTime.UtcNow.Ticks);
                    command.Parameters.AddWithValue($"$flags", (long)cacheItem.Flags);

                    int val = command.ExecuteNonQuery();
                    return val > 0;
                }
            }
        }
    }
}
