/*
 * Takes and manages point-in-time copies of the UserContainer permission rows. CreateSnapshot
 * first inserts a header row into UserContainerSnapshot to obtain an ID. It then copies every
 * user-container permission into UserContainerSnapshotData, keyed by container and user GUID, and
 * can also capture container display names. RestoreSnapshot replaces the whole UserContainer table
 * with a snapshot's rows inside a transaction, mapping the GUIDs back to the current IDs. The data
 * and display-name tables declare ON DELETE CASCADE to this table, which DeleteSnapshot and
 * DeleteAutomaticSnapshots depend on when they remove header rows.
 */
using zentenix.lapsui.db.common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using zentenix.log;
namespace zentenix.lapsui.db.LAPSDB.Management
{
    [DatabaseAttr(2, 3)]
    public class UserContainerSnapshot : IDatabaseTable
    {
        /// <summary>
        /// Stored as an integer in the Flags column. Bit 0 marks snapshots that were taken
        /// automatically, which are the only ones DeleteAutomaticSnapshots removes.
        /// </summary>
        [Flags]
        enum SnapshotFlags:int
        {
            None = 0,
            AutomaticSnapshot = (1<<0)
        };

        /// <summary>
        /// One header row as returned by GetSnapshots. AutomaticSnapshot is decoded from the Flags
        /// column.
        /// </summary>
        public class SnapshotInstance
        {
            public long SnapshotID;
            public string SnapshotName;
            public DateTime Timestamp;

            public bool AutomaticSnapshot;
        }
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
            {
                // New tables are created with the Flags column already in place, so UpdateTable
                // only has to add it to older tables.
                tableCommand.CommandText = $"CREATE TABLE IF NOT EXISTS UserContainerSnapshot (SnapshotID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    $"Timestamp DATETIME NOT NULL, Flags INTEGER NOT NULL DEFAULT(0), SnapshotName VARCHAR(100) NOT NULL )";
                tableCommand.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Tables from before version 2 lack Flags. The default of 0 marks every existing
            // snapshot as manual.
            if (currentVersion < 2)
            {
                //Add Flags column
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $@"ALTER TABLE UserContainerSnapshot ADD Flags INTEGER NOT NULL DEFAULT(0)";
                    tableCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Inserts the header row and returns its new row ID, or -1 when no row was inserted.
        /// LastInsertRowId is read from the same connection that ran the insert.
        /// </summary>
        static private long CreateSnapshotID(string name, DateTime timeStamp, bool automaticSnapshot = false)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $"INSERT INTO UserContainerSnapshot (SnapshotName, Timestamp, Flags) VALUES ($name, $timeStamp, $flags)";
                    tableCommand.Parameters.AddWithValue("$name", name);
                    // The timestamp is stored through DateTimeToDBString. DeleteAutomaticSnapshots
                    // converts its cutoff the same way, so the two values compare in one format.
                    tableCommand.Parameters.AddWithValue("$timeStamp", DatabaseSettings.DateTimeToDBString(timeStamp));

                    SnapshotFlags snapshotFlags = SnapshotFlags.None;

                    if (automaticSnapshot)
                    {
                        snapshotFlags |= SnapshotFlags.AutomaticSnapshot;
                    }

                    tableCommand.Parameters.AddWithValue("$flags", (int)snapshotFlags);

                    if (tableCommand.ExecuteNonQuery() > 0)
                    {
                        return connection.LastInsertRowId;
                    }
                    else
                    {
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// The header and the data are written over separate connections with no shared
        /// transaction. When UserContainer is empty, nothing is copied and the method returns
        /// false, but the header row created above remains, without display names.
        /// </summary>
        static public bool CreateSnapshot(string name, DateTime timeStamp, bool automaticSnapshot = false, bool snapshotDisplayNames = true)
        {
            long snapshotId = CreateSnapshotID(name, timeStamp, automaticSnapshot);
            if (snapshotId < 0)
            {
                Log.Write("Failed to create a snapshot entry.", LogCat.ERROR);
                return false;
            }
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    // The inner joins copy only rows whose container and user still exist. Storing
                    // GUIDs instead of IDs lets RestoreSnapshot match rows by GUID against
                    // whatever IDs those objects have at restore time.
                    tableCommand.CommandText = $"INSERT INTO UserContainerSnapshotData (SnapshotID, ContainerGUID, UserGUID, UserPermissions) " +
                        $"SELECT $ssid, ADContainer.GUID, User.GUID, UserContainer.UserPermissions " +
                        $"FROM UserContainer JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID " +
                        $"JOIN User ON User.UserID = UserContainer.UserID ";
                    tableCommand.Parameters.AddWithValue("$ssid", snapshotId);
                    if (tableCommand.ExecuteNonQuery() > 0)
                    {
                        if (snapshotDisplayNames)
                        {
                            // The result of SnapshotDisplayNames is not checked, so the method
                            // returns true once the permission rows have been copied.
                            UserContainerSnapshotDisplayName.SnapshotDisplayNames(snapshotId);
                        }
                        return true;
                    } else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Clears UserContainer and refills it from the snapshot in one transaction. Rows whose
        /// container or user GUID no longer matches are dropped by the joins, and INSERT OR IGNORE
        /// skips rows that violate a constraint. An unknown snapshotId leaves UserContainer empty
        /// and still returns true.
        /// </summary>
        static public bool RestoreSnapshot(long snapshotId, bool restoreDisplayNames = true, bool destructive = true)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        using (SQLiteCommand tableCommand = new SQLiteCommand("", connection, transaction))
                        {
                            tableCommand.CommandText = $@"DELETE FROM UserContainer";
                            tableCommand.ExecuteNonQuery();
                        }

                        using (SQLiteCommand tableCommand = new SQLiteCommand("", connection, transaction))
                        {
                            // UpdateSetID is set to NULL on every restored row.
                            tableCommand.CommandText = $@"INSERT OR IGNORE INTO UserContainer (ContainerID, UserID, UserPermissions, UpdateSetID)
SELECT ADContainer.ContainerID, User.UserID, ucsd.UserPermissions, NULL FROM UserContainerSnapshotData AS ucsd JOIN ADContainer ON ADContainer.GUID = ucsd.ContainerGUID
JOIN User ON User.GUID = ucsd.UserGUID WHERE ucsd.SnapshotID = $ssid";
                            tableCommand.Parameters.AddWithValue("$ssid", snapshotId);
                            tableCommand.ExecuteNonQuery();
                        }

                        // The commit happens before display names are restored. Those run on their
                        // own connection and are not part of this transaction.
                        transaction.Commit();

                        if (restoreDisplayNames)
                        {
                            UserContainerSnapshotDisplayName.RestoreDisplayNames(snapshotId, destructive);
                        }

                        return true;
                    } catch (Exception x)
                    {
                        Log.WriteException("Exception restoring Container Permissions snapshot. Rolling back changes.", x);
                        transaction.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if a header row with this ID existed. Its data and display-name rows
        /// go through the cascading foreign keys on those tables.
        /// </summary>
        static public bool DeleteSnapshot(long snapshotId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $@"DELETE FROM UserContainerSnapshot WHERE SnapshotID = $ssid";
                    tableCommand.Parameters.AddWithValue("$ssid", snapshotId);
                    if (tableCommand.ExecuteNonQuery() > 0)
                    {
                        return true;
                    } else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes only snapshots whose AutomaticSnapshot bit is set and whose timestamp lies
        /// before now minus maximumAge; with a maximumAge of 7 days, automatic snapshots more than
        /// 7 days old go. Manual snapshots are never touched, and the method returns false when
        /// nothing matched.
        /// </summary>
        static public bool DeleteAutomaticSnapshots(TimeSpan maximumAge)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $@"DELETE FROM UserContainerSnapshot WHERE (Flags & $flagAuto) = $flagAuto AND Timestamp < $cutoff";
                    tableCommand.Parameters.AddWithValue("$flagAuto", (int)SnapshotFlags.AutomaticSnapshot);
                    tableCommand.Parameters.AddWithValue("$cutoff", DatabaseSettings.DateTimeToDBString(DateTime.Now - maximumAge));
                    if (tableCommand.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Lists every snapshot header, newest first.
        /// </summary>
        static public IReadOnlyList<SnapshotInstance> GetSnapshots()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $@"SELECT SnapshotID, SnapshotName, Timestamp, Flags FROM UserContainerSnapshot ORDER BY Timestamp DESC";
                    using (SQLiteDataReaderEx results = new SQLiteDataReaderEx(tableCommand.ExecuteReader()))
                    {
                        List<SnapshotInstance> instances = new List<SnapshotInstance>();
                        while (results.Read())
                        {
                            // Flags is read as a 64-bit value and cast to the int-based enum
                            // before its bit is tested.
                            SnapshotFlags flags = (SnapshotFlags)results.SafeGetInt64(3);

                             instances.Add(new SnapshotInstance()
                            {
                                SnapshotID = results.SafeGetInt64(0),
                                SnapshotName = results.SafeGetString(1),
                                Timestamp = results.SafeGetDateTime(2).Value,
                                AutomaticSnapshot = (flags & SnapshotFlags.AutomaticSnapshot) == SnapshotFlags.AutomaticSnapshot
                            });
                        }
                        return instances;
                    }
                }
            }
        }
    }
}
