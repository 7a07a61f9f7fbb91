using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.DatabaseConfig
{
    /// <summary>
    /// Model for TransitionStatus database table (database table version: 1)
    /// </summary>
    [common.DatabaseAttr(1, 1)]
    public class TransitionStatus : common.IDatabaseTable
    {
        #region properties

        /// <summary>
        /// ID of Transaction entry
        /// </summary>
        public Int64 TransitionID { get; set; }
        /// <summary>
        /// Transition item
        /// </summary>
        public TransitionItem Item { get; set; }
        /// <summary>
        /// Date of last change for transition log
        /// </summary>
        public DateTime LastChange { get; set; }
        /// <summary>
        /// CHecks whether transition item was transited to the database
        /// </summary>
        public Boolean Completed { get; set; }

        /// <summary>
        /// List of all items in a transition between older and newer databases
        /// </summary>
        public enum TransitionItem
        {
            /// <summary>
            /// These numeric values are stored in the Item column, so existing members must keep
            /// their numbers; renumbering would make previously recorded statuses point at the
            /// wrong item.
            /// </summary>
            Containers = 0,
            Users = 1,
            UserContainers = 2,
            Groups = 3,
            RateLimits = 4,
            SelfService = 5
        }

        #endregion

        #region interface functions

        /// <summary>
        /// Create table for Transition Status database table
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(@connection))
            {
                // UNIQUE (Item) keeps at most one row per transition item, which the INSERT OR
                // REPLACE in UpdateStatus relies on to overwrite rather than duplicate.
                command.CommandText = "CREATE TABLE IF NOT EXISTS TransitionStatus (TransitionID INTEGER PRIMARY KEY AUTOINCREMENT, Item TINYINT NOT NULL, LastChange DATETIME NOT NULL, Completed TINYINT NOT NULL, UNIQUE (Item) )";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Update table from an older version to a newer version
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        /// <param name="currentVersion">Database table version that tableupdater is nwo at</param>
        /// <param name="newVersion">Database table version that tableupdater is to be</param>
        public void UpdateTable(SQLiteConnection connection, Int64 currentVersion, Int64 newVersion) { }

        /// <summary>
        /// Check if a transition item was completed previously
        /// </summary>
        /// <param name="item">Item to check for</param>
        /// <returns>True if completed</returns>
        public static Boolean GetCompletedStatus(TransitionItem item)
        {
            using (var connection = common.DatabaseSettings.GetConnection(false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT Completed FROM TransitionStatus WHERE Item = $item";
                    command.Parameters.AddWithValue("$item", (Int32)item);

                    using (var r = command.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            // Completed is stored as 0 or 1, and only an exact 1 counts as
                            // completed.
                            return common.DatabaseHelpers.SafeGetInt64(r, 0) == 1;
                        }
                        else
                        {
                            // An item with no row yet is reported as not completed, so a fresh
                            // database treats every step as still to do.
                            return false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Update transition completion status for specified transition item
        /// </summary>
        /// <param name="item">Item to update</param>
        /// <param name="completed">TRUE when transition has been completed</param>
        /// <returns>TRUE if changed in database</returns>
        public static Boolean UpdateStatus(TransitionItem item, Boolean completed)
        {
            using (var connection = common.DatabaseSettings.GetConnection(false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // On a conflicting Item, REPLACE deletes the old row and inserts a new one, so
                    // TransitionID changes on every update and LastChange is set from SQLite's UTC
                    // clock.
                    command.CommandText = "INSERT OR REPLACE INTO TransitionStatus (Item, LastChange, Completed) VALUES ($item, DATETIME('now'), $completed)";
                    command.Parameters.AddWithValue("$item", (Int32)item);
                    command.Parameters.AddWithValue("$completed", (completed ? 1 : 0));

                    // Any successful insert or replace affects at least one row, so false
                    // indicates nothing was written.
                    if (command.ExecuteNonQuery() > 0)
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

        #endregion
    }
}
