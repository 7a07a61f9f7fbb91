/*
 * Stores and queries a per-device password history in a SQLite table, keyed by a device GUID
 * string and a timestamp. Writes go through Insert for one entry or InsertBatch for many. Both
 * encrypt the password with ProtectPassword and add a base64 HMAC-SHA256 of the plaintext, using a
 * key kept in system settings. Reads return DeviceCache instances built by ReadDBResults; these
 * hold the still-encrypted value unless decryption is requested, and ReadPassword decrypts later
 * on demand. Summary queries group entries by device for listings, and the per-user variants
 * filter through container permissions and group membership. Every public static method opens its
 * own connection from DatabaseSettings and disposes it before returning.
 */
using zentenix.activedirectory.Computers;
using zentenix.log;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.common.Settings;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system;
using zentenix.system.Data;
using zentenix.system.ExtensionMethods;
using zentenix.system.Security;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    /// <summary>
    /// Represents one cached password entry for a device and also holds the static data-access
    /// methods for the DeviceCache table; the instance methods CreateTable and UpdateTable build or
    /// migrate the table schema.
    /// </summary>
    [DatabaseAttr(4,2)]
    public class DeviceCache : IDatabaseTable, IEquatable<DeviceCache>
    {
        /// <summary>
        /// Not set by ReadDBResults; the table's key column is EntryID.
        /// </summary>
        public long DeviceID { get; set; }

        public string DeviceGuid { get; set; }

        public string Hostname { get; set; }

        public string ContainerDistinguishedName { get; set; }

        /// <summary>
        /// Filled from the Timestamp column; for batch inserts that column holds the
        /// PasswordCacheData Expiry value.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Holds the base64 packed ciphertext from ProtectPassword while PasswordIsEncrypted is
        /// true, or the plaintext after ReadDBResults decrypts it, which is null if decryption
        /// failed.
        /// </summary>
        private string Password { get; set; }

        /// <summary>
        /// Set by ReadDBResults; it decides whether ReadPassword decrypts and which fields Equals
        /// compares.
        /// </summary>
        private bool PasswordIsEncrypted { get; set; }

        /// <summary>
        /// Rejects null and non-DeviceCache arguments, then delegates to the typed Equals.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            DeviceCache c = obj as DeviceCache;
            if (c == null)
                return false;

            return Equals(c);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Two entries match when their GUIDs are equal ignoring case and then, depending on this
        /// instance's PasswordIsEncrypted flag, either their timestamps match exactly or their
        /// plaintext passwords match case-sensitively. With decrypted passwords, two rows for the
        /// same device holding the same password but different timestamps count as equal, which
        /// ReadDBResults relies on to drop repeats.
        /// </summary>
        public bool Equals(DeviceCache other)
        {
            if(other == null) return false;
            if (string.Compare(DeviceGuid, other.DeviceGuid, true) != 0) return false;
            if (PasswordIsEncrypted)
            {
                if (DateTime.Compare(Timestamp, other.Timestamp) != 0) return false;
            }
            else
            {
                if (string.Compare(Password, other.Password, false) != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Creates the current schema in one command. The UNIQUE (DeviceGuid, Timestamp) ON
        /// CONFLICT REPLACE clause makes a second insert with the same GUID and timestamp replace
        /// the earlier row instead of failing, so re-importing the same entry leaves one row. The
        /// three indexes back the GUID, hostname and container lookups used below.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS DeviceCache (EntryID INTEGER PRIMARY KEY AUTOINCREMENT, DeviceGuid VARCHAR(2000) NOT NULL, Hostname VARCHAR(2000) NULL, ContainerDistinguishedName VARCHAR(2000) NULL, Timestamp DATETIME NOT NULL, Value VARCHAR(2000) NOT NULL, Signature VARCHAR(2000) NULL, UNIQUE (DeviceGuid, Timestamp) ON CONFLICT REPLACE ); " +
                                  "CREATE INDEX idx_devicecache_guid ON DeviceCache(DeviceGuid); " +
                                  "CREATE INDEX idx_devicecache_hostname ON DeviceCache(Hostname); " +
                                  "CREATE INDEX idx_devicecache_cdn ON DeviceCache(ContainerDistinguishedName); ";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Applies, in ascending order, each schema step whose threshold the current version is
        /// below, so several steps can run in one call. For example, currentVersion 2 skips the
        /// first block, then adds Hostname and ContainerDistinguishedName with their indexes, and
        /// finally adds the Signature column.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            if (currentVersion < 2)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_devicecache_guid ON DeviceCache(DeviceGuid);";
                    cmd.ExecuteNonQuery();
                }
            }

            if (currentVersion < 3)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    // The columns must exist before their indexes are created, so the ALTER
                    // statements come first in this batch.
                    cmd.CommandText = "ALTER TABLE DeviceCache ADD Hostname VARCHAR(2000) NULL; "+
                                        "ALTER TABLE DeviceCache ADD ContainerDistinguishedName VARCHAR(2000) NULL; " +
                                        "CREATE INDEX idx_devicecache_hostname ON DeviceCache(Hostname);" +
                                        "CREATE INDEX idx_devicecache_cdn ON DeviceCache(ContainerDistinguishedName);";
                    cmd.ExecuteNonQuery();
                }
            }


            if (currentVersion < 4)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE DeviceCache ADD Signature VARCHAR(2000) NULL;";
                    cmd.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Decrypts on every call while the entry still holds ciphertext; returns null if the
        /// stored value cannot be decoded or decrypted, since UnProtectPassword swallows errors.
        /// </summary>
        public string ReadPassword()
        {
            if (PasswordIsEncrypted)
                return UnProtectPassword(Password);
            return Password;
        }

        /// <summary>
        /// Compares against the Password field as stored, ordinal and case-sensitive, without
        /// decrypting; a null Password makes this call throw.
        /// </summary>
        public bool PasswordEquals(string otherPassword)
        {
            return Password.Equals(otherPassword);
        }

        /// <summary>
        /// Encrypts the password with Encryption.Protect, which also hands back through its out
        /// parameter the key it used. It then packs the ciphertext at index 0 and the key at index
        /// 1 of an IndexedBinaryObject and returns the pack as base64. Any exception yields null
        /// instead of a value.
        /// </summary>
        private static string ProtectPassword(string password)
        {
            try
            {
                byte[] key = null;
                byte[] value = null;

                value = Encryption.Protect(Encryption.StringToBytes(password), out key, 16, true);

                IndexedBinaryObject ibo = new IndexedBinaryObject();
                ibo.AddDataAtIndex(0, value, false);
                ibo.AddDataAtIndex(1, key, false);

                return Encryption.BytesToBase64String(ibo.Pack());
            }
            catch(Exception) { } //ignore
            return null;
        }

        /// <summary>
        /// Reverses ProtectPassword: it decodes the base64, unpacks, reads the ciphertext from
        /// index 0 and the key from index 1, then decrypts and converts the result to a string.
        /// Blank input and a failure at any of the three stages all return null, so callers cannot
        /// tell a missing value from a damaged one.
        /// </summary>
        private static string UnProtectPassword(string pePassword)
        {
            if (string.IsNullOrWhiteSpace(pePassword)) return null;
            byte[] buffer = null;

            try
            {
                buffer = Encryption.Base64StringToBytes(pePassword);
            }
            catch(Exception) { return null; }


            byte[] value = null;
            byte[] key = null;

            try
            {
                IndexedBinaryObject ibo = new IndexedBinaryObject();
                ibo.UnPack(buffer);
                value = ibo.GetDataAtIndex(0, false);
                key = ibo.GetDataAtIndex(1, false);
            }
            catch(Exception) { return null; }

            try
            {
                return Encryption.BytesToString( Encryption.UnProtect(value, key, true));
            }
            catch(Exception) { return null; }
        }

        /// <summary>
        /// Returns the key for the Signature column from the System/HashKey setting. On first use
        /// it creates a new 32-byte value from GenerateSalt and saves it, so later calls and later
        /// inserts sign with the same key.
        /// </summary>
        private static byte[] getHmacKeyForCache()
        {
            byte[] hmacKey = SystemSettings.GetBinary("System", "HashKey", null);
            if (hmacKey == null)
            {
                hmacKey = Encryption.GenerateSalt(32);
                SystemSettings.SetValue("System", "HashKey", hmacKey);
            }
            return hmacKey;
        }

        /// <summary>
        /// Writes one entry and returns true when a row was inserted or replaced; a blank GUID or
        /// password returns false without touching the database. Hostname and container DN may be
        /// null, since those columns allow it. Value stores the ProtectPassword output and
        /// Signature the base64 HMAC-SHA256 of the plaintext, so equal passwords give equal
        /// signatures under one key.
        /// </summary>
        public static bool Insert(string guid, DateTime timeStamp, string password, string hostName, string containerDn)
        {
            if (string.IsNullOrWhiteSpace(guid) || string.IsNullOrWhiteSpace(password)) return false;
            bool r = false;
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO DeviceCache (DeviceGuid, Hostname, ContainerDistinguishedName, Timestamp, Value, Signature) VALUES ($guid, $hostname, $condn, $time, $value, $signature)";

                    cmd.Parameters.AddWithValue("$guid", guid);
                    cmd.Parameters.AddWithValue("$hostname", hostName);
                    cmd.Parameters.AddWithValue("$condn", containerDn);
                    // Every method here converts DateTime values through DateTimeToDBString before
                    // storing or comparing them, so stored and query values share one format.
                    cmd.Parameters.AddWithValue("$time", DatabaseSettings.DateTimeToDBString(timeStamp));
                    string encryptedPassword = ProtectPassword(password);
                    cmd.Parameters.AddWithValue("$value", encryptedPassword);
                    byte[] hmacKey = getHmacKeyForCache();
                    byte[] hmacStatic = null;
                    if (hmacKey != null)
                    {
                        hmacStatic = Encryption.ComputeHmacSha256(password, hmacKey);
                        cmd.Parameters.AddWithValue("$signature", Encryption.BytesToBase64String(hmacStatic));
                    }
                    else cmd.Parameters.AddWithValue("$signature", System.DBNull.Value);

                    r = cmd.ExecuteNonQuery() > 0;
                }
            }
            return r;
        }

        /// <summary>
        /// Inserts many entries through a temporary table. Rows are written in the groups that
        /// Split produces for batchSize, then one INSERT ... SELECT copies them all into
        /// DeviceCache, where the unique GUID/timestamp constraint replaces earlier rows with the
        /// same pair. The HMAC key is fetched once and shared by all groups. Returns false only for
        /// null or empty input; otherwise it returns true, whatever the individual statements
        /// reported.
        /// </summary>
        public static bool InsertBatch(IReadOnlyList<PasswordCacheData> cacheData, int batchSize = 100)
        {
            if (cacheData == null || cacheData.Count == 0) return false;

            byte[] hmacKey = getHmacKeyForCache();

            List<List<PasswordCacheData>> batches = cacheData.ToList().Split(batchSize);

            // The temporary table lives only on this connection, so it must be created, filled and
            // merged before the using block closes the connection.
            using (var connection = DatabaseSettings.GetConnection())
            {
                Log.Write(string.Format("Batch inserting {0} password cache information.", cacheData.Count));
                CreateTempTable(connection);
                for (int i = 0; i < batches.Count; i++)
                {
                    Log.Write(string.Format("Batch {0} of {1}.", i, batches.Count));
                    InsertBatch(connection, batches[i], hmacKey);
                }

                Log.Write("Merging changes.");
                MergeChanges(connection);

                Log.Write("Completed.");
            }

            return true;
        }

        /// <summary>
        /// Mirrors the DeviceCache columns without the unique constraint, so duplicate
        /// GUID/timestamp pairs within the input are kept here and resolved only when merged.
        /// </summary>
        private static void CreateTempTable(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "CREATE TEMPORARY TABLE tmpDeviceCache (EntryID INTEGER PRIMARY KEY AUTOINCREMENT, DeviceGuid VARCHAR(2000) NOT NULL, Hostname VARCHAR(2000) NULL, ContainerDistinguishedName VARCHAR(2000) NULL, Timestamp DATETIME NOT NULL, Value VARCHAR(2000) NOT NULL, Signature VARCHAR(2000) NULL )";
                    cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies every staged row into DeviceCache and logs how many rows the statement changed.
        /// </summary>
        private static void MergeChanges(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "INSERT INTO DeviceCache (DeviceGuid, Hostname, ContainerDistinguishedName, Timestamp, Value, Signature) SELECT DeviceGuid, Hostname, ContainerDistinguishedName, Timestamp, Value, Signature FROM tmpDeviceCache";

                int r = cmd.ExecuteNonQuery();
                Log.Write(string.Format("Merged {0} changes.", r));
            }
        }

        /// <summary>
        /// Builds one multi-row INSERT with a numbered parameter set per entry. For three entries
        /// the text ends as ($guid_0, ...), ($guid_1, ...), ($guid_2, ...) with six parameters
        /// each, eighteen in all. Each row's timestamp is the entry's Expiry, its Value is the
        /// ProtectPassword output, and its Signature is the HMAC of the plaintext, or NULL when no
        /// key is given.
        /// </summary>
        private static bool InsertBatch(SQLiteConnection connection, List<PasswordCacheData> cacheData, byte[] hmacKey)
        {
            if (cacheData == null || cacheData.Count == 0) return false;
            bool r = false;
            using (var cmd = new SQLiteCommand(connection))
            {

                cmd.CommandText = "INSERT INTO tmpDeviceCache (DeviceGuid, Hostname, ContainerDistinguishedName, Timestamp, Value, Signature) VALUES ";

                for (int i = 0; i < cacheData.Count; i++)
                {
                    // A comma separates each value group from the one before it.
                    if (i > 0)
                        cmd.CommandText += ", ";
                    cmd.CommandText += string.Format("($guid_{0}, $hostname_{1}, $condn_{2}, $time_{3}, $value_{4}, $signature_{5}) ", i, i, i, i, i, i);

                    cmd.Parameters.AddWithValue(string.Format("$guid_{0}", i), cacheData[i].GUID);
                    cmd.Parameters.AddWithValue(string.Format("$hostname_{0}", i), cacheData[i].Hostname);
                    cmd.Parameters.AddWithValue(string.Format("$condn_{0}", i), cacheData[i].ContainerDistinguishedName);
                    cmd.Parameters.AddWithValue(string.Format("$time_{0}", i), DatabaseSettings.DateTimeToDBString(cacheData[i].Expiry));
                    string encryptedPassword = ProtectPassword(cacheData[i].Password);
                    cmd.Parameters.AddWithValue(string.Format("$value_{0}", i), encryptedPassword);

                    if (hmacKey == null)
                    {
                        cmd.Parameters.AddWithValue(string.Format("$signature_{0}", i), DBNull.Value);
                    }
                    else
                    {
                        byte[] hmacStatic = Encryption.ComputeHmacSha256(cacheData[i].Password, hmacKey);
                        cmd.Parameters.AddWithValue(string.Format("$signature_{0}", i), Encryption.BytesToBase64String(hmacStatic));
                    }

                }
                r = cmd.ExecuteNonQuery() > 0;
                
            }
            return r;
        }


        /// <summary>
        /// Expects the column order DeviceGuid, Timestamp, Value, Hostname,
        /// ContainerDistinguishedName, as both history queries select them. Each row becomes an
        /// entry marked encrypted; with decryptPassword set, it is decrypted at once. A row that
        /// throws while being read is logged and skipped, and the rest are still returned.
        /// </summary>
        private static List<DeviceCache> ReadDBResults(SQLiteDataReader reader, bool decryptPassword = false)
        {
            List<DeviceCache> results = new List<DeviceCache>();
            while (reader.Read())
            {
                try
                {
                    DeviceCache entry = new DeviceCache()
                    {
                        DeviceGuid = reader.SafeGetString(0),
                        Timestamp = reader.SafeGetDateTimeNN(1),
                        Password = reader.SafeGetString(2),
                        PasswordIsEncrypted = true,
                        Hostname = reader.SafeGetString(3),
                        ContainerDistinguishedName = reader.SafeGetString(4)
                    };
                    if (decryptPassword)
                    {
                        entry.Password = UnProtectPassword(entry.Password);
                        entry.PasswordIsEncrypted = false;
                    }
                    // Drops any row that Equals treats as the same as an entry already collected.
                    // With decrypted passwords, a row whose password already appears for that GUID
                    // is dropped, so under newest-first ordering only the newest row for each
                    // distinct password remains. When encrypted, only exact GUID and timestamp
                    // repeats are removed.
                    if(!results.Contains(entry))
                        results.Add(entry);
                }
                catch (Exception ex)
                {
                    Log.WriteException("Exception reading DeviceCache entry.", ex);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns up to maxCount entries for the GUID, newest first. The offset skips the newest
        /// row unless includeCurrent is set: with the defaults the query uses LIMIT 1, 5 and
        /// returns the second to sixth newest rows. Because ReadDBResults may drop repeats, fewer
        /// than maxCount entries can come back. A blank GUID returns an empty list.
        /// </summary>
        public static IReadOnlyList<DeviceCache> GetDeviceHistory(string guid, int maxCount = 5, bool includeCurrent = false, bool decryptPasswords = false)
        {
            if (string.IsNullOrWhiteSpace(guid)) return new List<DeviceCache>();

            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT DeviceGuid, Timestamp, Value, Hostname, ContainerDistinguishedName FROM DeviceCache WHERE DeviceGuid = $guid ORDER BY Timestamp DESC LIMIT $start, $limit";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    int s = 1;
                    if (includeCurrent) s = 0;
                    cmd.Parameters.AddWithValue("$start", s);
                    cmd.Parameters.AddWithValue("$limit", maxCount);
                    using (var reader = cmd.ExecuteReader())
                    {
                        return ReadDBResults(reader, decryptPasswords);
                    }
                }
            }

        }

        /// <summary>
        /// Counts rows for the GUID inside a whole-day window: the start moves back to midnight and
        /// the end, if given, moves forward to 23:59:59 of its day. Both bounds are strict, so a
        /// start at 14:30 counts rows after midnight of that day, and a row at exactly midnight is
        /// not counted. A null end removes the upper bound.
        /// </summary>
        public static long CountDeviceHistory(string guid, DateTime startDate, DateTime? endDate)
        {
            if (string.IsNullOrWhiteSpace(guid)) return 0;

            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM DeviceCache WHERE DeviceGuid = $guid AND Timestamp > $start AND ( $end IS NULL OR Timestamp < $end ) ";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
                    cmd.Parameters.AddWithValue("$start", DatabaseSettings.DateTimeToDBString(startDate));
                    if (endDate.HasValue)
                    {
                        endDate = new DateTime(endDate.Value.Year, endDate.Value.Month, endDate.Value.Day, 23, 59, 59);
                        cmd.Parameters.AddWithValue("$end", DatabaseSettings.DateTimeToDBString(endDate));
                    }
                    else cmd.Parameters.AddWithValue("$end", DBNull.Value);
                    return cmd.ExecuteInt64();
                }
            }

        }

        /// <summary>
        /// Applies the same day-widened window as CountDeviceHistory and pages the newest-first
        /// result with start and limit, so the two methods can drive a paged view. The count covers
        /// raw rows, while this list may be shorter after ReadDBResults removes repeats.
        /// </summary>
        public static IReadOnlyList<DeviceCache> GetDeviceHistory(string guid, DateTime startDate, DateTime? endDate, int start = 0, int limit = 50, bool decryptPasswords = false)
        {
            if (string.IsNullOrWhiteSpace(guid)) return new List<DeviceCache>();

            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT DeviceGuid, Timestamp, Value, Hostname, ContainerDistinguishedName FROM DeviceCache WHERE DeviceGuid = $guid AND Timestamp > $startDate AND ( $endDate IS NULL OR Timestamp < $endDate ) ORDER BY Timestamp DESC LIMIT $start, $limit";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    startDate = new DateTime(startDate.Year, startDate.Month, startDate.Day, 0, 0, 0);
                    cmd.Parameters.AddWithValue("$startDate", DatabaseSettings.DateTimeToDBString(startDate));
                    if (endDate.HasValue) 
                    {
                        endDate = new DateTime(endDate.Value.Year, endDate.Value.Month, endDate.Value.Day, 23, 59, 59);
                        cmd.Parameters.AddWithValue("$endDate", DatabaseSettings.DateTimeToDBString(endDate));
                    }
                    else cmd.Parameters.AddWithValue("$endDate", System.DBNull.Value);
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    using (var reader = cmd.ExecuteReader())
                    {
                        return ReadDBResults(reader, decryptPasswords);
                    }
                }
            }

        }


        /// <summary>
        /// Immutable row for device listings: one device, hostname and container combination, with
        /// its container GUID and the number of rows counted for that combination.
        /// </summary>
        public class SummaryData
        {
            public readonly string DeviceGuid;
            public readonly string Hostname;
            public readonly string ContainerDistinguishedName;
            public readonly string ContainerGUID;
            public readonly long DeviceHistoryEntries;

            public SummaryData(string deviceGuid, string hostName, string containerDn, string containerGuid, long deviceCacheEntryCount)
            {
                DeviceGuid = deviceGuid;
                Hostname = hostName;
                ContainerDistinguishedName = containerDn;
                DeviceHistoryEntries = deviceCacheEntryCount;
                ContainerGUID = containerGuid;
            }
        }



        /// <summary>
        /// Counts the distinct devices the user may see. A device qualifies only if its container
        /// DN matches an ADContainer row and that container is granted to the user ID directly or
        /// to a group the user belongs to, via UserGroup matched on UserContainer.UserID. The grant
        /// must have at least one bit of AnyReadPasswordPermission set. Devices whose DN matches no
        /// container are never counted.
        /// </summary>
        public static long CountSummaryForUser(long userId, string hostNameSearch = null)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT COUNT(DISTINCT DeviceGuid) AS count FROM DeviceCache " +
                                        "JOIN ADContainer ON ADContainer.DistinguishedName = DeviceCache.ContainerDistinguishedName " +
                                        "JOIN UserContainer ON UserContainer.ContainerID = ADContainer.ContainerID " +
                                        "LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID " +
                                        "WHERE ( $search IS NULL OR Hostname LIKE $search ) AND ( UserContainer.UserID = $userid OR UserGroup.UserID = $userid ) AND (UserContainer.UserPermissions & $permread) > 0";

                    string search = null;
                    // A non-blank search is wrapped for a substring LIKE match, so web becomes
                    // %web%; a null search parameter disables the filter through the IS NULL test.
                    if (!string.IsNullOrWhiteSpace(hostNameSearch))
                        search = "%" + hostNameSearch.SanitizeHostname() + "%";

                    cmd.Parameters.AddWithValue("$search", search);
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$permread", ContainerPermission.AnyReadPasswordPermission);
                    return cmd.ExecuteInt64();
                }
            }
        }

        /// <summary>
        /// Uses the same visibility rules as CountSummaryForUser, but returns one SummaryData per
        /// GUID, hostname and container DN group, sorted by hostname and paged. A negative start
        /// becomes 0 and a limit below 1 becomes 50. A device seen under two hostnames yields two
        /// summaries, whereas the count counts it once.
        /// </summary>
        public static IReadOnlyList<SummaryData> GetSummaryForUser(long userId, int start, int limit, string hostNameSearch = null)
        {
            if (start < 0) start = 0;
            if (limit < 1) limit = 50;
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT DeviceGuid, Hostname, ContainerDistinguishedName, ADContainer.GUID, COUNT(*) AS count FROM DeviceCache " +
                                        "JOIN ADContainer ON ADContainer.DistinguishedName = DeviceCache.ContainerDistinguishedName " +
                                        "JOIN UserContainer ON UserContainer.ContainerID = ADContainer.ContainerID " +
                                        "LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID " +
                                        "WHERE ( $search IS NULL OR Hostname LIKE $search ) AND ( UserContainer.UserID = $userid OR UserGroup.UserID = $userid ) AND (UserContainer.UserPermissions & $permread) > 0 " +
                                        "GROUP BY DeviceGuid, Hostname, ContainerDistinguishedName ORDER BY Hostname ASC LIMIT $start, $limit";
                    string search = null;
                    if (!string.IsNullOrWhiteSpace(hostNameSearch))
                        search = "%" + hostNameSearch.SanitizeHostname() + "%";

                    cmd.Parameters.AddWithValue("$search", search);
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$permread", ContainerPermission.AnyReadPasswordPermission);
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    using (var reader = cmd.ExecuteReader())
                    {
                        List<SummaryData> results = new List<SummaryData>();
                        while (reader.Read())
                        {
                            results.Add(new SummaryData(reader.SafeGetString(0), reader.SafeGetString(1), reader.SafeGetString(2), reader.SafeGetString(3), reader.SafeGetInt64(4)));
                        }
                        return results;
                    }
                }
            }

        }

        /// <summary>
        /// Counts distinct GUIDs across the whole table, applying only the optional hostname
        /// filter.
        /// </summary>
        public static long CountSummaryForAdmin(string hostNameSearch = null)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT COUNT(DISTINCT DeviceGuid) AS count FROM DeviceCache " +
                                        "WHERE ( $search IS NULL OR Hostname LIKE $search ) ";
                    string search = null;
                    if (!string.IsNullOrWhiteSpace(hostNameSearch))
                        search = "%" + hostNameSearch.SanitizeHostname() + "%";

                    cmd.Parameters.AddWithValue("$search", search);

                    return cmd.ExecuteInt64();
                }
            }
        }

        /// <summary>
        /// Admin listing without permission checks. It still joins ADContainer to fetch the
        /// container GUID, so only entries whose container DN matches a known container appear.
        /// Paging defaults match GetSummaryForUser.
        /// </summary>
        public static IReadOnlyList<SummaryData> GetSummaryForAdmin(int start, int limit, string hostNameSearch = null)
        {
            if (start < 0) start = 0;
            if (limit < 1) limit = 50;
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT DeviceGuid, Hostname, ContainerDistinguishedName, ADContainer.GUID, COUNT(*) AS count FROM DeviceCache " +
                                        "JOIN ADContainer ON ADContainer.DistinguishedName = DeviceCache.ContainerDistinguishedName " +
                                        "WHERE ( $search IS NULL OR Hostname LIKE $search ) " +
                                        "GROUP BY DeviceGuid, Hostname, ContainerDistinguishedName ORDER BY Hostname ASC LIMIT $start, $limit";
                    string search = null;
                    if (!string.IsNullOrWhiteSpace(hostNameSearch))
                        search = "%" + hostNameSearch.SanitizeHostname() + "%";

                    cmd.Parameters.AddWithValue("$search", search);

                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    using (var reader = cmd.ExecuteReader())
                    {
                        List<SummaryData> results = new List<SummaryData>();
                        while (reader.Read())
                        {
                            results.Add(new SummaryData(reader.SafeGetString(0), reader.SafeGetString(1), reader.SafeGetString(2), reader.SafeGetString(3), reader.SafeGetInt64(4)));
                        }
                        return results;
                    }
                }
            }

        }

        /// <summary>
        /// Reads hostname and container DN from the newest row for the GUID. Both outputs are null
        /// when the GUID is blank or has no rows, and either may be null if that row stored none.
        /// </summary>
        public static void GetLastKnownDeviceInformation(string guid, out string hostname, out string containerDn)
        {
            hostname = null;
            containerDn = null;
            if (string.IsNullOrWhiteSpace(guid)) return;
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT Hostname, ContainerDistinguishedName FROM DeviceCache WHERE DeviceGuid = $guid ORDER BY Timestamp DESC LIMIT 0, 1";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read()) return;
                        hostname = reader.SafeGetString(0);
                        containerDn = reader.SafeGetString(1);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the GUID of the newest row whose hostname matches by SQL equality rather than a
        /// LIKE pattern. Returns an empty string, not null, for blank input or no match.
        /// </summary>
        public static string GetLastKnownGuidFromHostname(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname))
                return string.Empty;
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT DeviceGuid FROM DeviceCache WHERE Hostname = $hostname ORDER BY Timestamp DESC LIMIT 0, 1";
                    cmd.Parameters.AddWithValue("$hostname", hostname);
                    object r = cmd.ExecuteScalar();
                    if (r == DBNull.Value || r == null)
                        return string.Empty;
                    return (string)r;
                }
            }
        }

        /// <summary>
        /// Deletes rows whose timestamp is older than a cutoff counted back from the current UTC
        /// time, and returns the number of rows deleted. With the default of 365 the cutoff is 365
        /// days before now; 0 removes every row older than now, and a negative value moves the
        /// cutoff into the future.
        /// </summary>
        public static int DeleteAged(int maxAgeInDays = 365)
        {
            using (var connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "DELETE FROM DeviceCache WHERE Timestamp < $cutoff";
                    DateTime cutOff = DateTime.UtcNow.AddDays(0 - maxAgeInDays);
                    cmd.Parameters.AddWithValue("$cutoff", DatabaseSettings.DateTimeToDBString(cutOff));

                    return cmd.ExecuteNonQuery();
                }
            }
        }



    }
}
