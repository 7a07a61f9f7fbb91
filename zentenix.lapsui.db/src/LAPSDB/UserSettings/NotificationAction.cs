/*
 * Records password read and reset events per user, AD container and hostname in a SQLite table,
 * and purges old ones. CreateTable builds the table with two lookup indexes, and UpdateTable adds
 * those indexes when upgrading from a version below 2. Read and Reset each open their own
 * connection and insert one row stamped with the current UTC ticks, differing only in the action
 * type stored. Clear deletes rows stamped before a cutoff, so it depends on both writers using the
 * same UTC tick scale.
 */
using zentenix.lapsui.db.common;
using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.UserSettings
{
    [DatabaseAttr(2, 2)]
    public class NotificationAction : IDatabaseTable
    {
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand Command = new SQLiteCommand(connection))
            {
                // Both foreign keys cascade, so deleting a user or a container also removes its
                // notification rows. Timestamp holds DateTime ticks and may be NULL.
                Command.CommandText = "CREATE TABLE IF NOT EXISTS NotificationAction " +
                    "(ActionID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "UserID INTEGER NOT NULL, " +
                    "ContainerID INTEGER NOT NULL, " +
                    "Hostname VARCHAR(64) NOT NULL, " +
                    "ActionType INTEGER NOT NULL, " +
                    "Timestamp INTEGER NULL, " +
                    "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
                    "FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE " +
                    "); " +
                    "CREATE INDEX idx_notifaction_userid ON NotificationAction(UserID); " +
                    "CREATE INDEX idx_notifaction_containerid ON NotificationAction(ContainerID); ";

                Command.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Only schemas older than version 2 lack the two indexes, so only they get them here;
            // newVersion is not consulted.
            if (currentVersion < 2)
            {
                using (SQLiteCommand Command = new SQLiteCommand(connection))
                {
                    Command.CommandText =
                        "CREATE INDEX idx_notifaction_userid ON NotificationAction(UserID); " +
                        "CREATE INDEX idx_notifaction_containerid ON NotificationAction(ContainerID); ";
                    Command.ExecuteNonQuery();
                }
            }
        }

        public enum ActionType : int
        {
            ReadPassword = 0,
            ResetPassword = 1,
            /// <summary>
            /// Read and Reset are aliases for the same values 0 and 1, so either name stores the
            /// same integer.
            /// </summary>
            Read = ReadPassword, Reset = ResetPassword
        }

        public static bool Read(long userId, long containerId, string hostname)
        {
            using (SQLiteConnection Connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand Command = new SQLiteCommand(Connection))
                {
                    Command.CommandText = "INSERT INTO NotificationAction (UserID, ContainerID, Hostname, ActionType, Timestamp) VALUES " +
                        "($userid, $containerid, $hostname, $type, $timestamp)";
                    Command.Parameters.AddWithValue("$userid", userId);
                    Command.Parameters.AddWithValue("$containerid", containerId);
                    Command.Parameters.AddWithValue("$hostname", hostname);
                    // The action is stored as its integer value, 0 for a read.
                    Command.Parameters.AddWithValue("$type", (short)ActionType.ReadPassword);
                    Command.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);

                    // A single-row INSERT reports one affected row when the row is added, so true
                    // means the event was recorded.
                    if (Command.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool Reset(long userId, long containerId, string hostname)
        {
            using (SQLiteConnection Connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand Command = new SQLiteCommand(Connection))
                {
                    Command.CommandText = "INSERT INTO NotificationAction (UserID, ContainerID, Hostname, ActionType, Timestamp) VALUES " +
                        "($userid, $containerid, $hostname, $type, $timestamp)";
                    Command.Parameters.AddWithValue("$userid", userId);
                    Command.Parameters.AddWithValue("$containerid", containerId);
                    Command.Parameters.AddWithValue("$hostname", hostname);
                    // The same insert as Read, except that it stores 1 for a reset.
                    Command.Parameters.AddWithValue("$type", (short)ActionType.ResetPassword);
                    Command.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);

                    if (Command.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns how many rows were deleted. The default of 1440 minutes keeps one day of events.
        /// </summary>
        public static int Clear(int maxAgeInMinutes = 1440)
        {
            using (SQLiteConnection Connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand Command = new SQLiteCommand(Connection))
                {
                    // In SQL a NULL Timestamp compares as unknown rather than true, so rows
                    // without a stamp are never deleted.
                    Command.CommandText = "DELETE FROM NotificationAction WHERE Timestamp < $timestampco";
                    // Example: with the default 1440 minutes, the cutoff is now minus 1440 × 60 ×
                    // 10,000,000 = 864,000,000,000 ticks, which is 24 hours back. An age of zero
                    // removes every row stamped before now.
                    var timeLimit = DateTime.UtcNow.AddMinutes(0 - maxAgeInMinutes);
                    Command.Parameters.AddWithValue("$timestampco", timeLimit.Ticks);
                    return Command.ExecuteNonQuery();
                }
            }
        }
    }
}
