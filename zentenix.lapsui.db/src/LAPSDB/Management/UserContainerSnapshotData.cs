/*
 * Creates the table that holds the rows of each snapshot: one row per user-container pair, keyed
 * by GUID, with the permissions the user had at that time. Rows are removed with their snapshot
 * through the cascading foreign key, and the SnapshotID index serves the per-snapshot reads and
 * deletes.
 */
using zentenix.lapsui.db.common;
using System.Data.SQLite;
namespace zentenix.lapsui.db.LAPSDB.Management
{
    [DatabaseAttr(1, 4)]
    public class UserContainerSnapshotData : IDatabaseTable
    {
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand tableCommand = new SQLiteCommand(connection))
            {
                tableCommand.CommandText = $"CREATE TABLE IF NOT EXISTS UserContainerSnapshotData (UCSSDID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    $"SnapshotID INTEGER NOT NULL, ContainerGUID VARCHAR(50) NOT NULL, " +
                    $"UserGUID VARCHAR(50) NOT NULL, UserPermissions INTEGER NOT NULL," +
                    $"FOREIGN KEY (SnapshotID) REFERENCES UserContainerSnapshot (SnapshotID) ON DELETE CASCADE ); CREATE INDEX " +
                    $"idx_ucsnapshot_snapshotid ON UserContainerSnapshotData(SnapshotID);";
                tableCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The table has no upgrade steps, so this method does nothing for any version.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }
    }
}
