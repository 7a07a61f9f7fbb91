using zentenix.log;
using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.DatabaseConfig
{
    /// <summary>
    /// Model for UpdateSet database table (database table version: 2)
    /// </summary>
    [common.DatabaseAttr(2,2)]
    internal class UpdateSet : common.IDatabaseTable
    {
        /// <summary>
        /// Create table for UpdateSet database table
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(@connection))
            {
                // The UNIQUE pair lets many sets share a container while preventing a container
                // from appearing twice in one set, and the index supports lookups and cascading
                // deletes by ContainerID.
                command.CommandText = "CREATE TABLE IF NOT EXISTS UpdateSet (USItemID  INTEGER PRIMARY KEY AUTOINCREMENT,  UpdateSetID INTEGER NOT NULL,  ContainerID INTEGER NOT NULL, FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE,  UNIQUE (UpdateSetID, ContainerID) ); CREATE INDEX idx_updateset_containerid ON UpdateSet(ContainerID); ";
                command.ExecuteNonQuery();
            }

        }

        /// <summary>
        /// Update table from an older version to a newer version
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        /// <param name="currentVersion">Database table version that tableupdater is nwo at</param>
        /// <param name="newVersion">Database table version that tableupdater is to be</param>
        public void UpdateTable(SQLiteConnection connection, Int64 currentVersion, Int64 newVersion)
        {
            //verion 1 to 2 -> add index
            if (currentVersion < 2)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "CREATE INDEX idx_updateset_containerid ON UpdateSet(ContainerID);"; ;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Create update set
        /// </summary>
        /// <param name="entryPoint"></param>
        /// <param name="includeChildren"></param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="updateSetId"></param>
        /// <returns></returns>
        public static Int32 CreateUpdateSet(Int64 entryPoint, Boolean includeChildren, SQLiteConnection connection, SQLiteTransaction transaction, out Int64 updateSetId)
        {
            // The ID is random, and a collision with a live set would merge two sets under one ID.
            updateSetId = generateRandomUpdateSetId();
            Log.Write("Creating Update Set {0} for entry point {1} (include children: {2})",
                LogCat.Debug, updateSetId, entryPoint, includeChildren);
            using (var command = new SQLiteCommand("", connection, transaction))
            {
                // The recursive part only runs when $includeChildren is 1, otherwise the result is
                // just the entry point itself.
                command.CommandText = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) AS (
                    SELECT DISTINCT root.ContainerID, root.ParentID, 0 AS Level
                    FROM ADContainer AS root
                    WHERE root.ContainerID = $entryPoint
                    UNION ALL
                    SELECT DISTINCT
                    c.ContainerID,
                    c.ParentID,
                    cte.Level + 1 AS Level
                    FROM ADContainer AS c
                    INNER JOIN cte ON cte.containerid = c.parentid
                    WHERE $includeChildren = 1
                )
                INSERT INTO UpdateSet (UpdateSetID, ContainerID) SELECT DISTINCT $updateSet, ContainerID FROM cte";

                command.Parameters.AddWithValue("$entryPoint", entryPoint);
                command.Parameters.AddWithValue("$includeChildren", includeChildren ? 1 : 0);
                command.Parameters.AddWithValue("$updateSet", updateSetId);
                var rowsAffected = command.ExecuteNonQuery();

                // Zero rows means the entry point container does not exist, since an existing
                // entry point always yields at least its own row.
                if (rowsAffected == 0)
                {
                    Log.Write("Failed to create Update Set.", LogCat.Debug);
                }
                else
                {
                    Log.Write("Created Update Set with {0} records.", LogCat.Debug, rowsAffected);
                }

                // The caller receives the row count and the set ID; it is expected to call
                // DeleteUpdateSet on the same transaction when done.
                return rowsAffected;
            }
        }

        /// <summary>
        /// Delete update set
        /// </summary>
        /// <param name="updateSetId"></param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        public static void DeleteUpdateSet(Int64 updateSetId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (var command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = @"DELETE FROM UpdateSet 
                    WHERE UpdateSetID = $updateSet";

                command.Parameters.AddWithValue("$updateSet", updateSetId);
                // Deleting an unknown set ID simply affects no rows.
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Generate random update set ID
        /// </summary>
        /// <returns>Random Update Set ID</returns>
        private static Int64 generateRandomUpdateSetId()
        {
            return common.DatabaseHelpers.RandomID();
        }
    }
}
