/*
 * Stores and restores container display names for a snapshot. SnapshotDisplayNames copies each
 * non-null ADContainer display name, keyed by container GUID, under a snapshot ID.
 * RestoreDisplayNames writes those names back to ADContainer, either overwriting every container
 * or only the containers that have a stored name. Rows are removed with their snapshot through the
 * cascading foreign key.
 */
using zentenix.lapsui.db.common;
using System.Data.Common;
using System.Data.SQLite;
namespace zentenix.lapsui.db.LAPSDB.Management
{
    [DatabaseAttr(1, 4)]
    public class UserContainerSnapshotDisplayName : IDatabaseTable
    {
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
            {
                tableCommand.CommandText = $"CREATE TABLE IF NOT EXISTS UserContainerSnapshotDisplayName (UCSSDNID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    $"SnapshotID INTEGER NOT NULL, ContainerGUID VARCHAR(50) NOT NULL, " +
                    $"DisplayName VARCHAR(1000) NOT NULL, " +
                    $"FOREIGN KEY (SnapshotID) REFERENCES UserContainerSnapshot (SnapshotID) ON DELETE CASCADE ); CREATE INDEX " +
                    $"idx_ucsnapshot_dn_snapshotid ON UserContainerSnapshotDisplayName(SnapshotID);";
                tableCommand.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }

        /// <summary>
        /// Copies only non-null display names and returns false when no container has one.
        /// </summary>
        static public bool SnapshotDisplayNames(long snapshotId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    tableCommand.CommandText = $@"INSERT INTO UserContainerSnapshotDisplayName (SnapshotID, ContainerGUID, DisplayName) SELECT $ssid, ADContainer.GUID, ADContainer.DisplayName FROM ADContainer WHERE DisplayName IS NOT NULL";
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

        static public bool RestoreDisplayNames(long snapshotId, bool destructive)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
                {
                    // Destructive mode updates every ADContainer row. The correlated subquery
                    // yields NULL for containers with no stored name under this snapshot, so
                    // containers created later, or unnamed at snapshot time, lose their current
                    // name.
                    if (destructive)
                    {
                        tableCommand.CommandText = $"UPDATE ADContainer SET DisplayName = (SELECT UserContainerSnapshotDisplayName.DisplayName " +
                        $"FROM UserContainerSnapshotDisplayName WHERE UserContainerSnapshotDisplayName.SnapshotID = $ssid AND " +
                        $"UserContainerSnapshotDisplayName.ContainerGUID = ADContainer.GUID)";
                    } else
                    {
                        // Non-destructive mode uses UPDATE ... FROM, so only containers with a
                        // stored name for this snapshot change, and all others keep their current
                        // name.
                        tableCommand.CommandText = $"UPDATE ADContainer SET DisplayName = ssdn.DisplayName FROM UserContainerSnapshotDisplayName as ssdn " +
                        $"WHERE ssdn.SnapshotID = $ssid AND " +
                        $"ssdn.ContainerGUID = ADContainer.GUID";
                    }
                    
                    tableCommand.Parameters.AddWithValue("$ssid", snapshotId);
                    // In destructive mode every container row counts as changed, so this returns
                    // true whenever ADContainer has any rows.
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
    }
}
