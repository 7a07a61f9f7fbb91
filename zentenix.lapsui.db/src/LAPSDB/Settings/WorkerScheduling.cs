/*
 * Persists per-worker scheduling settings in the WorkerScheduling SQLite table, one row per worker
 * key. Get loads a single row into an object, GetPending lists the keys whose NextRun has passed
 * and that are not disabled, ordered by priority, and UpdateNextRun moves one worker's next run
 * time. Save writes every field of an instance and replaces any existing row with the same key.
 * InsertDefaults adds an instance only when its key is not yet stored, leaving existing rows
 * untouched. DesiredStartTime is stored as a count of seconds and rebuilt as a TimeSpan when read.
 */
using System;
using System.Collections.Generic;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Settings
{
    [DatabaseAttr(1, 1)]
    public class WorkerScheduling : IDatabaseTable
    {
        /// <summary>
        /// Bit values stored in the WorkerSettings column. GetPending tests the Disabled bit with a
        /// bitwise AND, so a row is skipped whenever that bit is set, whatever the other bits hold.
        /// </summary>
        public enum WorkerSettingsValue
        {
            None = 0,
            Disabled = 1
        }

        public string Key { get; set; }
        public string Name { get; set; }
        public int ExecuteFrequencyMins { get; set; }
        public int StartupDelayMins { get; set; }
        /// <summary>
        /// Time of day stored as seconds in the DesiredStartTime column; null is written as SQL
        /// NULL.
        /// </summary>
        public TimeSpan? DesiredStartTime { get; set; }
        public int DesiredStartTimeTolerance { get; set; }
        public bool ForceRunOnServiceStartup { get; set; }
        public DateTime? NextRun { get; set; }
        public int Priority { get; set; }
        public WorkerSettingsValue WorkerSettings { get; set; }

        public void CreateTable(System.Data.SQLite.SQLiteConnection connection)
        {
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                // KeyValue is the primary key, which the ON CONFLICT clauses in Save and
                // InsertDefaults depend on. DesiredStartTime and NextRun are the only nullable
                // columns.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS WorkerScheduling ( " +
                    "KeyValue VARCHAR(64) PRIMARY KEY, " +
                    "Name VARCHAR(2000) NOT NULL, " +
                    "Priority INTEGER NOT NULL, " +
                    "ExecuteFrequencyMins INTEGER NOT NULL, " +
                    "StartupDelayMins INTEGER NOT NULL, " +
                    "DesiredStartTime INTEGER NULL, " +
                    "DesiredStartTimeTolerance INTEGER NOT NULL, " +
                    "ForceRunOnServiceStartup INTEGER NOT NULL," +
                    "WorkerSettings INTEGER NOT NULL, " +
                    "NextRun DATETIME NULL " +
                    "); "
                    ;

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Both version arguments are ignored, because this table has no upgrade steps.
        /// </summary>
        public void UpdateTable(System.Data.SQLite.SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }

        /// <summary>
        /// Returns null when no row has the key. Otherwise the returned object's Key is the
        /// argument itself, not a value read from the row.
        /// </summary>
        public static WorkerScheduling Get(string key)
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                cmd.CommandText = "SELECT Name, Priority, ExecuteFrequencyMins, StartupDelayMins, DesiredStartTime, DesiredStartTimeTolerance, " +
                                  "ForceRunOnServiceStartup, " +
                                  "WorkerSettings, " +
                                  "NextRun " +
                                  "FROM WorkerScheduling WHERE KeyValue = $key";
                cmd.Parameters.AddWithValue("$key", key);

                using (var rdr = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                {
                    if (rdr.Read())
                    {
                        // DesiredStartTime starts as null and is set separately below, because the
                        // column holds seconds that need conversion. WorkerSettings is cast
                        // directly from the stored integer.
                        var result = new WorkerScheduling()
                        {
                            Key = key,
                            Name = rdr.SafeGetString(0),
                            Priority = rdr.SafeGetInt32(1),
                            ExecuteFrequencyMins = rdr.SafeGetInt32(2),
                            StartupDelayMins = rdr.SafeGetInt32(3),
                            DesiredStartTime = null,
                            DesiredStartTimeTolerance = rdr.SafeGetInt32(5),
                            ForceRunOnServiceStartup = rdr.SafeGetBoolean(6),
                            WorkerSettings = (WorkerSettingsValue)rdr.SafeGetInt32(7),
                            NextRun = rdr.SafeGetDateTime(8),
                        };

                        // A NULL column becomes -1, which leaves DesiredStartTime null. Otherwise
                        // the seconds become a TimeSpan: for example, 9000 gives TimeSpan(0, 0,
                        // 9000), which is 2 h 30 min, the inverse of the TotalSeconds value
                        // written by Save.
                        int desiredEpoch = (int)(rdr.SafeGetNullableInt64("DesiredStartTime") ?? -1);
                        if (desiredEpoch >= 0)
                        {
                            result.DesiredStartTime = new TimeSpan(0, 0, desiredEpoch);
                        }

                        return result;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        public static IReadOnlyList<string> GetPending()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                // Rows with a NULL NextRun never match, because a comparison with NULL is never
                // true. Results come highest Priority first and, within one priority, earliest
                // NextRun first.
                cmd.CommandText = "SELECT DISTINCT(KeyValue) " +
                                  "FROM WorkerScheduling WHERE NextRun < $serverTime AND (WorkerSettings & $disabled) = 0 ORDER BY PRIORITY DESC, NextRun ASC";

                // The cutoff is local time from DateTime.Now, so stored NextRun values are
                // compared against the local clock.
                cmd.Parameters.AddWithValue("$serverTime", DateTime.Now);
                cmd.Parameters.AddWithValue("$disabled", (int)WorkerSettingsValue.Disabled);

                using (var rdr = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                {
                    var results = new List<string>();

                    while (rdr.Read())
                    {
                        results.Add(rdr.SafeGetString(0));
                    }

                    return results;
                }
            }
        }

        /// <summary>
        /// Upserts the whole object: an existing row with the same key has every column
        /// overwritten, including NextRun, and a null DesiredStartTime replaces any stored value
        /// with NULL.
        /// </summary>
        public void Save()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                cmd.CommandText = "INSERT INTO WorkerScheduling (KeyValue, Name, Priority, ExecuteFrequencyMins, StartupDelayMins, DesiredStartTime, DesiredStartTimeTolerance, ForceRunOnServiceStartup, WorkerSettings, NextRun) " +
                    "VALUES ($key, $name, $priority, $freq, $delay, $startTime, $tolerance, $forceRun, $settings, $nextRun) " +
                    "ON CONFLICT (KeyValue) DO UPDATE SET Name = excluded.Name, Priority = excluded.Priority, ExecuteFrequencyMins = excluded.ExecuteFrequencyMins, StartupDelayMins = excluded.StartupDelayMins, DesiredStartTime = excluded.DesiredStartTime, DesiredStartTimeTolerance = excluded.DesiredStartTimeTolerance, ForceRunOnServiceStartup = excluded.ForceRunOnServiceStartup, WorkerSettings = excluded.WorkerSettings, NextRun = excluded.NextRun "
                    ;

                cmd.Parameters.AddWithValue("$key", this.Key);
                cmd.Parameters.AddWithValue("$name", this.Name);
                cmd.Parameters.AddWithValue("$priority", this.Priority);
                cmd.Parameters.AddWithValue("$freq", this.ExecuteFrequencyMins);
                cmd.Parameters.AddWithValue("$delay", this.StartupDelayMins);
                // A one-hour TimeSpan is written as 3600. A missing value is written as DBNull, so
                // Get reads it back as null.
                if (this.DesiredStartTime != null)
                {
                    cmd.Parameters.AddWithValue("$startTime", this.DesiredStartTime.Value.TotalSeconds);
                }
                else
                {
                    cmd.Parameters.AddWithValue("$startTime", DBNull.Value);
                }
                cmd.Parameters.AddWithValue("$tolerance", this.DesiredStartTimeTolerance);
                // The boolean is stored as 1 or 0 in the INTEGER column.
                cmd.Parameters.AddWithValue("$forceRun", (this.ForceRunOnServiceStartup) ? 1 : 0);
                cmd.Parameters.AddWithValue("$settings", (int)this.WorkerSettings);
                if (this.NextRun != null)
                {
                    cmd.Parameters.AddWithValue("$nextRun", this.NextRun.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("$nextRun", DBNull.Value);
                }

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Changes only NextRun. If no row has the key, the UPDATE matches nothing and the table is
        /// left unchanged.
        /// </summary>
        public static void UpdateNextRun(string key, DateTime nextRun)
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                cmd.CommandText = "UPDATE WorkerScheduling SET NextRun = $nextRun WHERE KeyValue = $key ";

                cmd.Parameters.AddWithValue("$key", key);
                cmd.Parameters.AddWithValue("$nextRun", nextRun);

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Uses the same column mapping as Save, but ON CONFLICT DO NOTHING keeps any stored row as
        /// it is. Calling this again for an existing key therefore does not overwrite saved
        /// settings or NextRun.
        /// </summary>
        public void InsertDefaults()
        {
            using (var connection = DatabaseSettings.GetConnection(false))
            using (var cmd = new System.Data.SQLite.SQLiteCommand(connection))
            {
                cmd.CommandText = "INSERT INTO WorkerScheduling (KeyValue, Name, Priority, ExecuteFrequencyMins, StartupDelayMins, DesiredStartTime, DesiredStartTimeTolerance, ForceRunOnServiceStartup, WorkerSettings, NextRun) " +
                    "VALUES ($key, $name, $priority, $freq, $delay, $startTime, $tolerance, $forceRun, $settings, $nextRun) " +
                    "ON CONFLICT (KeyValue) DO NOTHING"
                    ;

                cmd.Parameters.AddWithValue("$key", this.Key);
                cmd.Parameters.AddWithValue("$name", this.Name);
                cmd.Parameters.AddWithValue("$priority", this.Priority);
                cmd.Parameters.AddWithValue("$freq", this.ExecuteFrequencyMins);
                cmd.Parameters.AddWithValue("$delay", this.StartupDelayMins);
                if (this.DesiredStartTime != null)
                {
                    cmd.Parameters.AddWithValue("$startTime", this.DesiredStartTime.Value.TotalSeconds);
                }
                else
                {
                    cmd.Parameters.AddWithValue("$startTime", DBNull.Value);
                }
                cmd.Parameters.AddWithValue("$tolerance", this.DesiredStartTimeTolerance);
                cmd.Parameters.AddWithValue("$forceRun", (this.ForceRunOnServiceStartup) ? 1 : 0);
                cmd.Parameters.AddWithValue("$settings", (int)this.WorkerSettings);
                if (this.NextRun != null)
                {
                    cmd.Parameters.AddWithValue("$nextRun", this.NextRun.Value);
                }
                else
                {
                    cmd.Parameters.AddWithValue("$nextRun", DBNull.Value);
                }

                cmd.ExecuteNonQuery();
            }
        }
    }
}
