using System;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.Entra
{
    /// <summary>
    /// Model for EntraUserPaginationRegister database table (database table version: 1)
    /// </summary>
    [common.DatabaseAttr(1, 2)]
    public class EntraUserPaginationRegister : common.IDatabaseTable
    {
        #region proprties

        /// <summary>
        /// Register Identifier
        /// </summary>
        public long PRID { get; set; }
        /// <summary>
        /// <see cref="User"/> Identifier to whom the pagination registration is made
        /// </summary>
        public long UserID { get; set; }
        /// <summary>
        /// Date when the pagination registration is made
        /// </summary>
        public DateTime DateSet { get; set; }
        /// <summary>
        /// The URL of the next page of Group pagination that will be retrieved with this pagination registration.
        /// </summary>
        public string NextPageURL { get; set; }

        #endregion

        #region interface functions

        /// <summary>
        /// Create table for Entra User Pagination Register database table
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(@connection))
            {
                // The user foreign key cascades deletes, so removing a user also removes their
                // pagination registrations, provided SQLite foreign key enforcement is on for the
                // connection.
                command.CommandText = "CREATE TABLE IF NOT EXISTS EntraUserPaginationRegister (PRID INTEGER PRIMARY KEY AUTOINCREMENT, UserID INTEGER NOT NULL, DateSet DATETIME NOT NULL, NextPageURL VARCHAR(1000) NOT NULL, FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE ); ";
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
        /// Register for Entra User Pagination
        /// </summary>
        /// <param name="userId"><see cref="User"/> to whom to register</param>
        /// <param name="nextPageUrl">URL of the next page of Group pagination to set the pagination registeration with</param>
        /// <returns>The <see cref="EntraUserPaginationRegister"/> ID of the registration</returns>
        public static Int64 Register(Int64 userId, String nextPageUrl)
        {
            using (var connection = common.DatabaseSettings.GetConnection(false))
            {
                //housekeeping: delete expired pagination registrations
                DeleteAged(connection);

                //set new pagination registration
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "INSERT INTO EntraUserPaginationRegister (UserID, DateSet, NextPageURL) VALUES ($userid, $dateset, $nextpage)";
                    command.Parameters.AddWithValue("$userid", userId);
                    // Stored in UTC so the three-day cutoff in DeleteAged, also computed from
                    // UtcNow, compares like with like.
                    command.Parameters.AddWithValue("$dateset", DateTime.UtcNow);
                    command.Parameters.AddWithValue("$nextpage", nextPageUrl);

                    if (command.ExecuteNonQuery() > 0)
                    {
                        // LastInsertRowId is per connection, so it must be read on this same
                        // connection right after the insert.
                        return connection.LastInsertRowId;
                    }
                    else
                    {
                        // Callers must treat -1 as "not registered" and must not pass it to Get.
                        return -1;
                    }
                }
            }
        }

        /// <summary>
        /// Get corresponding URL of next page of group pagination from pagination registration
        /// </summary>
        /// <param name="userId"><see cref="User"/> Identifier that must correspond to the registration</param>
        /// <param name="registerId"><see cref="EntraUserPaginationRegister"/> Identifier</param>
        /// <returns>URL of the next page of group retrieval, or null on failure</returns>
        public static String Get(Int64 userId, Int64 registerId)
        {
            using (var connection = common.DatabaseSettings.GetConnection(false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Matching on both PRID and UserID means a registration ID only resolves for
                    // the user who created it.
                    command.CommandText = "SELECT (NextPageURL) FROM EntraUserPaginationRegister WHERE PRID = $prid AND UserID = $userid LIMIT 0,1";
                    command.Parameters.AddWithValue("$prid", registerId);
                    command.Parameters.AddWithValue("$userid", userId);
                    // ExecuteScalar yields null when no row matches, including a registration
                    // already purged as aged, so the cast returns null rather than throwing.
                    return (String)command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Delete aged pagination registrations
        /// </summary>
        /// <param name="connection">Connection to SQLite database file</param>
        private static void DeleteAged(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(connection))
            {
                command.CommandText = "DELETE FROM EntraUserPaginationRegister WHERE DateSet < $dateset";
                // Registrations older than three days count as aged; for example, one set at day
                // 10 00:00 UTC is deleted by any registration made after day 13 00:00 UTC.
                var aged = DateTime.UtcNow.AddDays(-3);
                command.Parameters.AddWithValue("$dateset", aged);
                command.ExecuteNonQuery();
            }
        }

        #endregion
    }
}
