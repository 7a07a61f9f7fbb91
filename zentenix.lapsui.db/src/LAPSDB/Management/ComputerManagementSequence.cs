/*
 * Creates the ComputerManagementSequence table, which stores rows with a sequence ID, the owning
 * user, a status and a creation time. Each row is removed together with its user through the
 * cascading foreign key.
 */
using zentenix.lapsui.db.common;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Management
{
    [DatabaseAttr(2, 2)]
    public class ComputerManagementSequence : IDatabaseTable
    {
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand tableCommand =
                new SQLiteCommand(connection))
            {
                // ON DELETE CASCADE ties each row to its User row, and the UserID index supports
                // lookups and cascading deletes by user.
                tableCommand.CommandText =
                    $@"CREATE TABLE IF NOT EXISTS ComputerManagementSequence " +
                    $@"(SequenceID INTEGER PRIMARY KEY AUTOINCREMENT, UserID INTEGER NOT NULL, Status INTEGER NOT NULL, DateCreated DATETIME NOT NULL, " +
                    $@"FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE ); " +
                    $"CREATE INDEX idx_cms_userid ON ComputerManagementSequence(UserID); ";
                tableCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The index is created on every call, whatever currentVersion and newVersion are, and the
        /// statement has no IF NOT EXISTS.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            using (SQLiteCommand tableCommand =
                new SQLiteCommand(connection))
            {
                tableCommand.CommandText =
                    $@"CREATE INDEX idx_cms_userid ON ComputerManagementSequence(UserID);";
                tableCommand.ExecuteNonQuery();
            }
        }
    }


}
