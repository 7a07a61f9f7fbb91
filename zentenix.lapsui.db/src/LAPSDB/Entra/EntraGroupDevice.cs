/*
 * Defines the EntraGroupDevice table, which links Entra group containers in ADContainer to cached
 * devices, and adds single membership rows to it. CreateTable builds the schema with one index on
 * each foreign key column, so lookups by group or by device avoid full scans.
 */
using zentenix.lapsui.db.common;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Entra
{
    /// <summary>
    /// Object represent membership of a device in an Entra group.
    /// </summary>
    [DatabaseAttr(1, 4)]
    class EntraGroupDevice : IDatabaseTable
    {

        public long GDID { get; set; }
        public long ContainerID { get; set; }
        public long DeviceID { get; set; }
         
        public void CreateTable(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                // Both foreign keys are declared ON DELETE CASCADE, so when a group container (for
                // example one purged by the group refresh after its safe period) or a cached
                // device is deleted, its membership rows are deleted too.
                cmd.CommandText =
                    "CREATE TABLE IF NOT EXISTS EntraGroupDevice (GDID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "ContainerID INTEGER NOT NULL, " +
                    "DeviceID INTEGER NOT NULL, " +
                    "FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, " +
                    "FOREIGN KEY (DeviceID) REFERENCES EntraDeviceCache (DEVID) ON DELETE CASCADE " +
                    "); " +
                    "CREATE INDEX idx_entragdev_container ON EntraGroupDevice(ContainerID); " +
                    "CREATE INDEX idx_entragdev_device ON EntraGroupDevice(DeviceID); ";
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Makes no changes for any version pair.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }
        public static bool AddDeviceToContainer(long containerID, long deviceId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    // No unique constraint covers the pair, so adding the same device to the same
                    // group twice stores a second row; the result is true whenever a row was
                    // inserted.
                    cmd.CommandText = "INSERT INTO EntraGroupDevice (ContainerID, DeviceID) VALUES ($containerid, $deviceid)";
                    cmd.Parameters.AddWithValue("$containerid", containerID);
                    cmd.Parameters.AddWithValue("$deviceid", deviceId);
                    if (cmd.ExecuteNonQuery() > 0)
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
