/*
 * Stages renames and moves of Active Directory containers in the ADContainerChange table, then
 * applies them. RegisterChange inserts one row per change, and MergeChanges copies the staged
 * values into ADContainer and rewrites matching SelfService container names. Purge then empties
 * the staging table. Each method opens its own connection with
 * DatabaseSettings.GetConnection(false), so the steps run as separate statements, not one
 * transaction. Callers should register, then merge, then purge, because merging reads the rows
 * that purging deletes.
 */
using System.Data.SQLite;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    [DatabaseAttr(3, 1)]
    internal class ADContainerChange : IDatabaseTable
    {
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                // The ContainerID index supports the join in MergeChanges.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS ADContainerChange (ADChID INTEGER PRIMARY KEY AUTOINCREMENT, ContainerID INTEGER NULL, ParentID INTEGER NULL, Name VARCHAR(1000) NOT NULL, OldDistinguishedName VARCHAR(5000) NOT NULL, DistinguishedName VARCHAR(5000) NOT NULL );" +
                    "CREATE INDEX idx_adconchange_containerid ON ADContainerChange(ContainerID); " +
                    "CREATE INDEX idx_adconchange_parentid ON ADContainerChange(ParentID); ";
                cmd.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Stored versions below 3 get the same two indexes that CreateTable builds. newVersion
            // is not consulted.
            if (currentVersion < 3)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_adconchange_containerid ON ADContainerChange(ContainerID); " +
                        "CREATE INDEX idx_adconchange_parentid ON ADContainerChange(ParentID); ";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void RegisterChange(long containerId, long parentId, string name, string oldDistinguishedName, string distinguishedName)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText = "INSERT INTO ADContainerChange (ContainerID, ParentID, Name, OldDistinguishedName, DistinguishedName) VALUES ($containerId, $parentId, $name, $oldDistinguishedName, $distinguishedName)";
                cmd.Parameters.AddWithValue("$containerId", containerId);
                // ParentID allows NULL, so this value goes through the nullable helper, while
                // ContainerID is bound directly.
                DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$parentId", parentId);
                cmd.Parameters.AddWithValue("$name", name);
                cmd.Parameters.AddWithValue("$oldDistinguishedName", oldDistinguishedName);
                cmd.Parameters.AddWithValue("$distinguishedName", distinguishedName);
                cmd.ExecuteNonQuery();
            }
        }

        public static void MergeChanges()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                // Each ADContainer row is joined to staged rows with the same ContainerID, and its
                // State is reset to 0. Containers with no staged row are left unchanged.
                cmd.CommandText = "UPDATE ADContainer SET ParentID = adc.ParentID, Name = adc.Name, DistinguishedName = adc.DistinguishedName, State = $stateNormal FROM ADContainerChange adc WHERE adc.ContainerID = ADContainer.ContainerID";
                cmd.Parameters.AddWithValue("$stateNormal", 0);
                cmd.ExecuteNonQuery();
            }
            // This runs on a separate connection. It matches on OldDistinguishedName, not on
            // ADContainer, so it does not depend on the update above.
            MergeSelfServiceUpdates();
        }

        private static void MergeSelfServiceUpdates()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                // Matching is by exact string. For example, a SelfService row holding a staged
                // OldDistinguishedName takes that row's new DistinguishedName.
                cmd.CommandText = "UPDATE SelfService SET ContainerDistinguishedName = adc.DistinguishedName FROM ADContainerChange adc WHERE SelfService.ContainerDistinguishedName = adc.OldDistinguishedName";
                cmd.ExecuteNonQuery();
            }
        }

        public static void Purge()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                // Every staged row is removed, so changes not yet merged are lost.
                cmd.CommandText = "DELETE FROM ADContainerChange";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
