/*
 * Owns the SQLite database location and hands out open connections built from one cached
 * connection string, creating the file when it is missing. CheckDatabaseTables scans every loaded
 * assembly for classes tagged with DatabaseAttr and takes them in Order. For each one it creates
 * the table or view, or upgrades it when its stored version is below the attribute's, and it stops
 * at the first failure. SetDatabaseFilename clears the cached string, and calls made before it
 * fall back to a default path. The class also converts timestamps to and from the UTC text stored
 * in the database, probes the schema, and copies the database to a backup file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using zentenix.lapsui.db.common.SQLRepo;
using zentenix.log;

namespace zentenix.lapsui.db.common
{
    public class DatabaseSettings
    {
        /// <summary>
        /// When true, the connection string would also ask SQLite to keep temporary tables and
        /// indices in memory.
        /// </summary>
        private static readonly bool UseMemoryForTemp = false;

        /// <summary>
        /// Guards _databaseFilename and the reset of _connectionString in SetDatabaseFilename.
        /// </summary>
        private static readonly object _databaseFilenameLock = new object();
        private static string _connectionString = null;
        private static string _databaseFilename = null;

        /// <summary>
        /// Falls back to a default path under the machine-wide application data folder when no
        /// filename has been set, and logs a warning with a stack dump that shows which caller got
        /// there first.
        /// </summary>
        private static String GetDatabaseFilename()
        {
            lock (_databaseFilenameLock)
            {
                if (String.IsNullOrWhiteSpace(_databaseFilename))
                {
                    Log.Write("Database filename not yet initialised. Using default.", LogCat.WARNING);
                    Log.StackDump();
                    _databaseFilename = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS", "overlaps.sqlite");
                }
                return _databaseFilename;
            }
        }

        /// <summary>
        /// Writes SQLite log events to the application log at ERROR level, with the error code and
        /// message.
        /// </summary>
        private static void SQLiteLog_Log(object sender, LogEventArgs e)
        {
            Log.Write(String.Format("Database Event: {0} {1}", e.ErrorCode, e.Message), LogCat.ERROR);
        }

        /// <summary>
        /// Clearing the cached connection string makes the next GetConnection rebuild it for the
        /// new file; connections that are already open keep using the old file.
        /// </summary>
        public static void SetDatabaseFilename(String filename)
        {
            if (filename == null)
            {
                throw new ArgumentNullException("filename");
            }

            lock (_databaseFilenameLock)
            {
                _databaseFilename = filename;
                _connectionString = null;

                // A path that starts with exactly two backslashes gets two more, so
                // "\\server\share\db.sqlite" becomes "\\\\server\share\db.sqlite"; a path that
                // already starts with four is left alone.
                if (_databaseFilename.StartsWith("\\\\", StringComparison.OrdinalIgnoreCase) && !_databaseFilename.StartsWith("\\\\\\\\", StringComparison.OrdinalIgnoreCase))
                {
                    _databaseFilename = "\\\\" + _databaseFilename;
                }
            }
        }

        public static void LoadSQLRepository(String assemblyName, String resourcePath)
        {
            SQLRepoCache.LoadCache(assemblyName, resourcePath);
        }

        /// <summary>
        /// The connection string is built once and cached, so usePooling only takes effect on the
        /// first call after SetDatabaseFilename. readOnly opens this connection read-only;
        /// allowTotalUpdates changes nothing here.
        /// </summary>
        public static SQLiteConnection GetConnection(bool usePooling = false, bool readOnly = false, bool allowTotalUpdates = false)
        {
            if (String.IsNullOrWhiteSpace(_connectionString))
            {
                _connectionString = GetConnectionString(usePooling);
            }
            // Read Only=True is appended per connection, so the one cached string serves both
            // read-only and writable connections.
            SQLiteConnection result = new SQLiteConnection(readOnly ? _connectionString + ";Read Only=True" : _connectionString);
            result.Open();
            // System.Data.SQLite 2 sends no pragma for "foreign keys=True", counting on its own
            // build's default; the system libsqlite3 that serves it here defaults to off.
            using (SQLiteCommand pragma = new SQLiteCommand("PRAGMA foreign_keys = ON", result)) pragma.ExecuteNonQuery();
            return result;
        }

        private static void Connection_Busy(object sender, BusyEventArgs e)
        {
            int threadid = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Removes the disposing thread's entry from openConnectionsByThread and reads how many
        /// entries remain.
        /// </summary>
        private static void Connection_Disposed(object sender, EventArgs e)
        {
            int threadid = Thread.CurrentThread.ManagedThreadId;
            int v;
            openConnectionsByThread.TryRemove(threadid, out v);
            int tracked = openConnectionsByThread.Count;
        }

        /// <summary>
        /// Keyed by managed thread ID.
        /// </summary>
        private static ConcurrentDictionary<int, int> openConnectionsByThread = new ConcurrentDictionary<int, int>();

        public static void ReportThreadsWithOpenDBConnections()
        {
            int tracked = openConnectionsByThread.Count;
        }

        /// <summary>
        /// Creates an empty database file if none exists, then builds the string. BusyTimeout is in
        /// milliseconds, so 60000 makes a connection wait up to 60 seconds on a locked database
        /// before failing.
        /// </summary>
        private static string GetConnectionString(bool usePooling = false)
        {
            String dbname = GetDatabaseFilename();
            if (String.IsNullOrWhiteSpace(dbname))
            {
                throw new NullReferenceException("Database filename cannot be null.");
            }

            if (!File.Exists(dbname))
            {
                // Create the store
                CreateDatabaseFile(dbname);
            }

            SQLiteConnectionStringBuilder builder = new SQLiteConnectionStringBuilder();
            builder.BusyTimeout = 60000;
            builder.DataSource = dbname;
            builder.ForeignKeys = true;
            builder.Pooling = usePooling;
            // Version 3 selects the SQLite 3 file format.
            builder.Version = 3;

            if (UseMemoryForTemp)
            {
                builder.Add("PRAGMA temp_store", "memory");
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// CreateFile writes a zero-length file; SQLite writes the header on the first change made
        /// through a connection.
        /// </summary>
        private static void CreateDatabaseFile(string filename)
        {
            if (!File.Exists(filename))
            {
                SQLiteConnection.CreateFile(filename);
            }
        }

        /// <summary>
        /// Loading includeAssembly first puts it in the AppDomain so its types are seen, but the
        /// scan still covers every loaded assembly, not just that one. Load errors propagate to the
        /// caller.
        /// </summary>
        private static IOrderedEnumerable<Type> GetAllDatabaseTables(string includeAssembly)
        {
            List<Type> allDatabaseTables = new List<Type>();

            try
            {
                Assembly assembly = Assembly.Load(includeAssembly);
            }
            catch (Exception)
            {
                throw;
            }

            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                Log.Write("Checking assembly {0} for database tables.", LogCat.DEBUG, a.FullName);
                // GetTypes throws if any loaded assembly has types that cannot be loaded; the types
                // that did load are still scanned.
                Type[] types;
                try { types = a.GetTypes(); } catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
                // DatabaseAttr is declared with Inherited = false, so a subclass of a tagged class
                // matches only if it carries the attribute itself.
                var matchingTypes = types.Where(t => t.GetCustomAttributes(typeof(DatabaseAttr), true).Length > 0);
                foreach (Type t in matchingTypes)
                {
                    Log.Write("Found database table {0}.", LogCat.DEBUG, t.Name);
                    allDatabaseTables.Add(t);
                }
            }

            // Sorts ascending by Order, and the sort is stable. For example, classes with Order
            // 10, 0 and 5 are handled as 0, 5, 10, and ties keep their discovery order.
            return allDatabaseTables.OrderBy(t => (t.GetCustomAttribute(typeof(DatabaseAttr)) as DatabaseAttr).Order);
        }

        /// <summary>
        /// Returns false at the first table or view that fails and leaves later ones unchecked.
        /// Objects handled earlier keep their changes, since no transaction wraps the loop.
        /// </summary>
        public static Boolean CheckDatabaseTables(string databaseAssemblyName)
        {
            Log.Write("Checking database tables for update operations...", LogCat.INFO);

            IOrderedEnumerable<Type> allDBTables = GetAllDatabaseTables(databaseAssemblyName);
            // The table assembly also carries the SQL scripts its queries load by name.
            LoadSQLRepository(databaseAssemblyName, databaseAssemblyName + ".SQLRepo.");
            try
            {
                using (SQLiteConnection connection = GetConnection())
                {
                    foreach (Type t in allDBTables)
                    {
                        // Each tagged class needs a public parameterless constructor and must
                        // implement IDatabaseTable; otherwise the exception reaches the outer
                        // catch and the check returns false.
                        IDatabaseTable table = (IDatabaseTable)Activator.CreateInstance(t);
                        DatabaseAttr attribute = (DatabaseAttr)t.GetCustomAttribute(typeof(DatabaseAttr));
                        string tableName = t.Name;

                        // An empty or whitespace TableName falls back to the class name.
                        if (!String.IsNullOrWhiteSpace(attribute.TableName))
                        {
                            tableName = attribute.TableName;
                        }

                        if (attribute.ObjectType == DatabaseAttr.DatabaseObjectType.View)
                        {
                            Log.Write("Checking view {0}...", LogCat.DEBUG, tableName);

                            // A view is checked in sqlite_master as a view but is still built
                            // through CreateTable, just like a table.
                            if (!ViewExists(connection, tableName))
                            {
                                Log.Write("Creating view {0}...", LogCat.INFO, tableName);

                                try
                                {
                                    table.CreateTable(connection);
                                    // The version is recorded only after CreateTable returns
                                    // without throwing.
                                    DatabaseConfig.DBVersioning.UpdateVersion(connection, tableName, attribute.Version);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException("Exception creating view {0}.", ex, tableName);
                                    return false;
                                }
                            }
                            else
                            {
                                // The upgrade runs only when the stored version is lower. For
                                // example, stored 2 with attribute 4 calls UpdateTable(connection,
                                // 2, 4) and then records 4, while stored 4 or 5 changes nothing.
                                long currentVersion = DatabaseConfig.DBVersioning.GetCurrentVersion(connection, tableName);
                                if (currentVersion < attribute.Version)
                                {
                                    Log.Write("View {0} is out of date, running upgrade...", LogCat.INFO, tableName);

                                    try
                                    {
                                        table.UpdateTable(connection, currentVersion, attribute.Version);
                                        DatabaseConfig.DBVersioning.UpdateVersion(connection, tableName, attribute.Version);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException("Exception updating view {0}.", ex, tableName);
                                        return false;
                                    }
                                }
                                else
                                {
                                    Log.Write("View {0} is up to date.", LogCat.DEBUG, tableName);
                                }
                            }
                        }
                        else
                        {
                            Log.Write("Checking table {0}...", LogCat.DEBUG, tableName);

                            if (!TableExists(connection, tableName))
                            {
                                Log.Write("Creating table {0}...", LogCat.INFO, tableName);

                                try
                                {
                                    table.CreateTable(connection);
                                    DatabaseConfig.DBVersioning.UpdateVersion(connection, tableName, attribute.Version);
                                }
                                catch (Exception ex)
                                {
                                    Log.WriteException("Exception creating table {0}.", ex, tableName);
                                    return false;
                                }
                            }
                            else
                            {
                                // Same rule as for views: with stored 1 and attribute 3,
                                // UpdateTable gets 1 and 3, and 3 is recorded only if it succeeds.
                                long currentVersion = DatabaseConfig.DBVersioning.GetCurrentVersion(connection, tableName);
                                if (currentVersion < attribute.Version)
                                {
                                    Log.Write("Table {0} is out of date, running upgrade...", LogCat.INFO, tableName);

                                    try
                                    {
                                        table.UpdateTable(connection, currentVersion, attribute.Version);
                                        DatabaseConfig.DBVersioning.UpdateVersion(connection, tableName, attribute.Version);
                                    }
                                    catch (Exception ex)
                                    {
                                        Log.WriteException("Exception updating table {0}.", ex, tableName);
                                        return false;
                                    }
                                }
                                else
                                {
                                    Log.Write("Table {0} is up to date.", LogCat.DEBUG, tableName);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                Log.WriteException("Exception carrying out database update.", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when sqlite_master has a row of type 'table' with exactly this name; SQLite
        /// compares the text case-sensitively here, and a view of that name does not count.
        /// </summary>
        public static bool TableExists(SQLiteConnection connection, string tableName)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name = $table";
                command.Parameters.AddWithValue("$table", tableName);
                using (SQLiteDataReader rdr = command.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool ViewExists(SQLiteConnection connection, string viewName)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT name FROM sqlite_master WHERE type='view' AND name = $view";
                command.Parameters.AddWithValue("$view", viewName);
                using (SQLiteDataReader rdr = command.ExecuteReader())
                {
                    if (rdr.Read())
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool ColumnExists(SQLiteConnection connection, string tableName, string columnName)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT count(*) FROM pragma_table_info($tableName) WHERE name = $columnName";
                command.Parameters.AddWithValue("$tableName", tableName);
                command.Parameters.AddWithValue("$columnName", columnName);
                using (SQLiteDataReaderEx rdr = new SQLiteDataReaderEx(command.ExecuteReader()))
                {
                    if (rdr.Read())
                    {
                        return rdr.SafeGetInt64(0) > 0;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Matches the child-side ("from") column of any foreign key on the table, whichever table
        /// it references; "from" is quoted because it is an SQL keyword.
        /// </summary>
        public static bool ForeignKeyExists(SQLiteConnection connection, string tableName, string fromColumnName)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                command.CommandText = "SELECT count(*) FROM pragma_foreign_key_list($tableName) WHERE \"from\" = $columnName";
                command.Parameters.AddWithValue("$tableName", tableName);
                command.Parameters.AddWithValue("$columnName", fromColumnName);
                using (SQLiteDataReaderEx rdr = new SQLiteDataReaderEx(command.ExecuteReader()))
                {
                    if (rdr.Read())
                    {
                        return rdr.SafeGetInt64(0) > 0;
                    }
                    return false;
                }
            }
        }

        public static void DropView(SQLiteConnection connection, string viewName)
        {
            using (SQLiteCommand command = new SQLiteCommand(connection))
            {
                // DDL cannot take the name as a bound parameter, so it is written as a quoted
                // identifier with inner quotes doubled (a"b becomes "a""b"). IF EXISTS makes a
                // missing view a no-op.
                command.CommandText = "DROP VIEW IF EXISTS \"" + (viewName ?? String.Empty).Replace("\"", "\"\"") + "\"";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads the "yyyy-MM-dd HH:mm:ss[.fff]" text written by DateTimeToDBString. Blank input
        /// gives DateTime.MinValue and text with no match throws.
        /// </summary>
        public static DateTime DBStringToDateTime(String str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return DateTime.MinValue;
            }

            // Group 7 is the optional dot with its digits and group 8 the digits alone, which is
            // why only group 8 is read.
            const string dateRegex = @"(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})(\.(\d{1,3}))?";
            if (Regex.IsMatch(str, dateRegex))
            {
                Match matches = Regex.Match(str, dateRegex);
                int year = Convert.ToInt32(matches.Groups[1].Value);
                int month = Convert.ToInt32(matches.Groups[2].Value);
                int day = Convert.ToInt32(matches.Groups[3].Value);
                int hour = Convert.ToInt32(matches.Groups[4].Value);
                int minute = Convert.ToInt32(matches.Groups[5].Value);
                int second = Convert.ToInt32(matches.Groups[6].Value);
                int millisecond = 0;
                if (matches.Groups[8].Success)
                {
                    // Up to three digits are taken and padded on the right, since the writer's
                    // FFF trims zeros, so "12:00:00.5" parses as 500 ms.
                    millisecond = Convert.ToInt32(matches.Groups[8].Value.PadRight(3, '0'));
                }
                // Stored values are UTC, so the result is marked Utc like DBStringToDateTimeNull.
                return new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Utc);
            }
            

            throw new Exception("Unable to parse datetime string: '" + str + "'.");
        }

        /// <summary>
        /// Same parsing as DBStringToDateTime, except that blank input gives null instead of
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime? DBStringToDateTimeNull(String str)
        {
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }
            const string dateRegex = @"(\d{4})-(\d{2})-(\d{2}) (\d{2}):(\d{2}):(\d{2})(\.(\d{1,3}))?";
            if (Regex.IsMatch(str, dateRegex))
            {
                Match matches = Regex.Match(str, dateRegex);
                int year = Convert.ToInt32(matches.Groups[1].Value);
                int month = Convert.ToInt32(matches.Groups[2].Value);
                int day = Convert.ToInt32(matches.Groups[3].Value);
                int hour = Convert.ToInt32(matches.Groups[4].Value);
                int minute = Convert.ToInt32(matches.Groups[5].Value);
                int second = Convert.ToInt32(matches.Groups[6].Value);
                int millisecond = 0;
                if (matches.Groups[8].Success)
                {
                    millisecond = Convert.ToInt32(matches.Groups[8].Value.PadRight(3, '0'));
                }
                return new DateTime(year, month, day, hour, minute, second, millisecond, DateTimeKind.Utc);
            }

            throw new Exception("Unable to parse datetime string: " + str + ".");
        }

        public static String DateTimeToDBString(DateTime dt)
        {
            // ToUniversalTime treats an Unspecified value as local time. FFF drops trailing zeros,
            // and the dot too when there are none, so 500 ms writes ".5" and 0 ms writes no
            // fraction.
            return dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.FFF");
        }

        /// <summary>
        /// Null in gives null out; otherwise the format matches the non-nullable overload.
        /// </summary>
        public static String DateTimeToDBString(DateTime? dt)
        {
            if (!dt.HasValue)
            {
                return null;
            }
            return dt.Value.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.FFF");
        }

        /// <summary>
        /// Copies the live database into overlaps.backup.sqlite in the same folder using SQLite's
        /// online backup, replacing what the backup file held. Passing -1 copies all pages in one
        /// step, and 100 is the wait in milliseconds before retrying when the source is busy. Any
        /// error is logged and gives false.
        /// </summary>
        public static Boolean BackupDB()
        {
            string backupDBFile = Path.Combine(Path.GetDirectoryName(GetDatabaseFilename()), "overlaps.backup.sqlite");
            // The backup connection is built from its own string rather than GetConnection, so it
            // has no busy timeout and no UNC prefix adjustment.
            string backupConnectionString = String.Format("Data Source={0};Version=3;foreign keys=true;", backupDBFile);

            Log.Write("Backing up database to {0}.", LogCat.INFO, backupDBFile);
            try
            {
                if (!File.Exists(backupDBFile))
                {
                    Log.Write("Creating backup database file.", LogCat.INFO);
                    CreateDatabaseFile(backupDBFile);
                }

                using (SQLiteConnection connectionMain = GetConnection())
                {
                    using (SQLiteConnection connectionBackup = new SQLiteConnection(backupConnectionString))
                    {
                        connectionBackup.Open();
                        
                        connectionMain.BackupDatabase(connectionBackup, "main", "main", -1, null, 100);
                    }
                }
                Log.Write("Backup finished.", LogCat.INFO);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception backing up database.", ex);
                return false;
            }
        }
    }
}
