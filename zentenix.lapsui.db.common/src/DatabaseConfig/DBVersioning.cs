/*
 * Keeps one schema version number per table name in a DBVersioning table. CreateTable sets up that
 * table, GetCurrentVersion reads a table's recorded version and UpdateVersion records a new one
 * together with the current UTC time. A result of -1 from GetCurrentVersion means no version is
 * known, either because DBVersioning itself is missing or because the named table has no row yet.
 */
using System;
using System.Data.SQLite;
using zentenix.log;
using System.Data.Common;

namespace zentenix.lapsui.db.common.DatabaseConfig
{
    [DatabaseAttr(1, 0)]
    public class DBVersioning : IDatabaseTable
    {
        /// <summary>
        /// IF NOT EXISTS means a repeated call leaves an existing table and its rows as they are.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand createTableCommand = new SQLiteCommand(connection))
            {
                // do not change this table in a way that the name or columns are changed - or its version need to bechnaged and this function need to be changed
                createTableCommand.CommandText = "CREATE TABLE IF NOT EXISTS DBVersioning (DBVID INTEGER PRIMARY KEY AUTOINCREMENT, TableName VARCHAR(255) NOT NULL, LastUpdate DATETIME NOT NULL, Version INTEGER NOT NULL, UNIQUE (TableName) )";
                createTableCommand.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
        }

        /// <summary>
        /// Returns -1 both when DBVersioning does not exist and when tableName has no row, so a
        /// caller cannot tell these two cases apart; any stored version is returned unchanged.
        /// </summary>
        public static long GetCurrentVersion(SQLiteConnection connection, string tableName)
        {
            // This is a core table - just -1 if it does not exist
            if (!DatabaseSettings.TableExists(connection, "DBVersioning"))
                return -1;

            using (var getTableVersionCommand = new SQLiteCommand(connection))
            {
                getTableVersionCommand.CommandText = "SELECT Version FROM DBVersioning WHERE TableName = $table";

                getTableVersionCommand.Parameters.AddWithValue("$table", tableName);
                using (var reader = getTableVersionCommand.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        return reader.SafeGetInt64(0);
                    }
                    else
                        return -1;
                }
            }
        }

        public static bool UpdateVersion(SQLiteConnection connection, string tableName, long newVersion)
        {
            using (var updatableVersionCommand = new SQLiteCommand(connection))
            {
                // UNIQUE (TableName) makes INSERT OR REPLACE delete an existing row for the table
                // and insert a new one, so each table keeps a single row and its DBVID changes on
                // every update; DATETIME('now') gives SQLite's current UTC time.
                updatableVersionCommand.CommandText = "INSERT OR REPLACE INTO DBVersioning (TableName, LastUpdate, Version) VALUES ($table, DATETIME('now'), $version)";

                updatableVersionCommand.Parameters.AddWithValue("$table", tableName);
                updatableVersionCommand.Parameters.AddWithValue("$version", newVersion);
                var result = updatableVersionCommand.ExecuteNonQuery();
                // True when SQLite reports at least one affected row.
                if (result > 0)
                    return true;
                else
                    return false;
            }
        }
    }
}
