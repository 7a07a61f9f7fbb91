/*
 * Copies selected tables between two existing SQLite databases row by row. ParseArgs collects the
 * source and destination paths and ORs table keywords into a flag set. RunTask validates these,
 * opens one connection to each file and runs the selected groups in a fixed order: settings,
 * users, password history, history log, then permission snapshots, whatever order the keywords
 * had. Every group goes through TransferTable, which selects named columns from the source and
 * issues one parameterised INSERT per row into the destination. It returns the number of rows
 * those inserts changed. Group helpers that own child tables copy them only after at least one
 * parent row was inserted.
 */
using System;
using System.IO;
using System.Text;
using System.Data.SQLite;
using zentenix.lapsui.db.common;
using System.Collections.Generic;

namespace dbdiag.DatabaseFunctions
{
    class TransferData : FunctionDefinitionBase
    {
        /// <summary>
        /// Each member is a distinct bit, so several selections combine with |; 'All' sets all
        /// five, giving 31. Default equals None, so nothing is transferred unless a table keyword
        /// is given.
        /// </summary>
        [Flags]
        enum TransferSelection
        {
            None = 0,
            Settings = 1 << 0,
            PasswordHistory = 1 << 1,
            HistoryLog = 1 << 2,
            Permissions = 1 << 3,
            Users = 1 << 4,
            Default = None,
        }

        /// <summary>
        /// Chooses the INSERT variant in TransferTable. Ignore keeps an existing destination row
        /// that clashes on a unique key; Replace overwrites it with the source row.
        /// </summary>
        enum OnConflict
        {
            Ignore,
            Replace
        }

        /// <summary>
        /// Set only by ParseArgs; RunTask refuses to run while either path is null or whitespace.
        /// </summary>
        private string SourceDatabase;
        private string DestinationDatabase;
        /// <summary>
        /// Set by /verbose; makes TransferTable also print the stack trace of a failed table copy.
        /// </summary>
        private bool Verbose;

        /// <summary>
        /// Starts as None (0) and only gains bits in ParseArgs.
        /// </summary>
        private TransferSelection Selection;

        public override string Name => "Transfer Data";
        public override string Description => "Transfers data from one OVERLAPS database to another.";
        public override string CmdLine => "transfer";
        public override string Help => $"Usage: " +
            $"{Environment.NewLine}" +
            $"  dbdiag transfer /source <source> /destination <destination> table1 table2 table3..." +
            $"{Environment.NewLine}" +
            $"  Where valid tables are:" +
            $"{Environment.NewLine}" +
            $"    settings               - Global Settings," +
            $"{Environment.NewLine}" +
            $"    passwordhistory        - Password History" +
            $"{Environment.NewLine}" +
            $"    history                - History Log" +
            $"{Environment.NewLine}" +
            $"    permissionssnapshot    - Permissions Snapshots" +
            $"{Environment.NewLine}" +
            $"    users                  - Users" +
            $"{Environment.NewLine}" +
            $"    all                    - Transfer all of the above" +
            $"{Environment.NewLine}" +
            $"{Environment.NewLine}" +
            $"Example:" +
            $"{Environment.NewLine}" +
            $"   dbdiag transfer /source overlaps.sqlite /destination overlaps-new.sqlite settings" +
            $"{Environment.NewLine}" +
            $"{Environment.NewLine}" +
            $"This will not create a new database and only works on existing OVERLAPS databases.";

        public override void ParseArgs(string[] args)
        {
            // Matching is case-insensitive, and unknown arguments are skipped without a message. A
            // /source or /destination given as the last argument has no value after it, so it
            // matches no branch. When an option repeats, the later value wins.
            for (int i = 0; i < args.Length; i++)
            {
                string sCurrentArg = args[i];

                if (string.Compare(sCurrentArg, "/source", true) == 0 && i < args.Length - 1)
                {
                    SourceDatabase = args[i + 1];
                }
                else if (string.Compare(sCurrentArg, "/destination", true) == 0 && i < args.Length - 1)
                {
                    DestinationDatabase = args[i + 1];
                }
                else if (string.Compare(sCurrentArg, "/verbose", true) == 0)
                {
                    Verbose = true;
                }
                else if (string.Compare(sCurrentArg, "Settings", true) == 0)
                {
                    // Keywords map to flags, not to table names: 'history' selects HistoryLog,
                    // 'passwordhistory' selects the DeviceCache table, and 'permissionssnapshot'
                    // selects the three snapshot tables.
                    Selection |= TransferSelection.Settings;
                }
                else if (string.Compare(sCurrentArg, "PasswordHistory", true) == 0)
                {
                    Selection |= TransferSelection.PasswordHistory;
                }
                else if (string.Compare(sCurrentArg, "History", true) == 0)
                {
                    Selection |= TransferSelection.HistoryLog;
                }
                else if (string.Compare(sCurrentArg, "PermissionsSnapshot", true) == 0)
                {
                    Selection |= TransferSelection.Permissions;
                }
                else if (string.Compare(sCurrentArg, "Users", true) == 0)
                {
                    Selection |= TransferSelection.Users;
                }
                else if (string.Compare(sCurrentArg, "All", true) == 0)
                {
                    Selection |= TransferSelection.Settings
                        | TransferSelection.PasswordHistory
                        | TransferSelection.HistoryLog
                        | TransferSelection.Permissions
                        | TransferSelection.Users;
                }
            }
        }

        public override int RunTask()
        {
            // The checks run in this order, so a call missing both paths reports only the source
            // and returns -1. The codes -2 and -3 follow for a missing destination and an empty
            // selection.
            if (string.IsNullOrWhiteSpace(SourceDatabase))
            {
                Console.WriteLine("No source database provided.");
                return -1;
            }

            if (string.IsNullOrWhiteSpace(DestinationDatabase))
            {
                Console.WriteLine("No destination database provided.");
                return -2;
            }

            if (Selection == TransferSelection.None)
            {
                Console.WriteLine("No data selected to transfer.");
                return -3;
            }

            try
            {
                // Two connections are held at once because TransferTable keeps a data reader open
                // on the source while it writes each row to the destination.
                using (SQLiteConnection source = DBHandler.GetConnection(SourceDatabase))
                using (SQLiteConnection destination = DBHandler.GetConnection(DestinationDatabase))
                {
                    // Each count printed below is TransferTable's result, so a table that failed
                    // prints as -18, and the remaining groups still run.
                    if ((Selection & TransferSelection.Settings) == TransferSelection.Settings)
                    {
                        Console.WriteLine("Transferring Settings...");

                        int nSettings = TransferSettings(source, destination);

                        Console.WriteLine($"Transferred {nSettings} Settings.");
                        Console.WriteLine($" ");
                    }

                    if ((Selection & TransferSelection.Users) == TransferSelection.Users)
                    {
                        Console.WriteLine("Transferring Users...");

                        int nUsers = TransferUsersAndSettings(source, destination);

                        Console.WriteLine($"Transferred {nUsers} Users.");
                        Console.WriteLine($" ");
                    }

                    if ((Selection & TransferSelection.PasswordHistory) == TransferSelection.PasswordHistory)
                    {
                        Console.WriteLine("Transferring Password History...");

                        int nPasswords = TransferDeviceCache(source, destination);

                        Console.WriteLine($"Transferred {nPasswords} Passwords.");
                        Console.WriteLine($" ");
                    }

                    if ((Selection & TransferSelection.HistoryLog) == TransferSelection.HistoryLog)
                    {
                        Console.WriteLine("Transferring History Log...");

                        int nLog = TransferHistory(source, destination);

                        Console.WriteLine($"Transferred {nLog} Log Entries.");
                        Console.WriteLine($" ");
                    }

                    if ((Selection & TransferSelection.Permissions) == TransferSelection.Permissions)
                    {
                        Console.WriteLine("Transferring Permission Snapshots...");

                        int nSnapshots = TransferPermissionsSnapshot(source, destination);

                        Console.WriteLine($"Transferred {nSnapshots} Snapshots.");
                        Console.WriteLine($" ");
                    }

                    return 0;
                }
            }
            catch (FileNotFoundException exc)
            {
                Console.WriteLine(exc.Message);
                return -4;
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return -5;
            }
        }

        /// <summary>
        /// Builds the column list once and uses it for both the SELECT and the INSERT, so every
        /// name in columnNames must exist in both tables. whereCondition is raw SQL applied only to
        /// the source. The result is the sum of ExecuteNonQuery results, which counts rows inserted
        /// or replaced, not rows read: under Ignore, a source row whose key already exists adds 0.
        /// Any exception is printed and returned as -18.
        /// </summary>
        int TransferTable(SQLiteConnection source, SQLiteConnection destination, string tableName, string whereCondition, OnConflict onConflict, params string[] columnNames)
        {
            Console.WriteLine($"Transferring {tableName}...");

            try
            {
                string commaSeparatedColumnNames = string.Join(", ", columnNames);

                int numberProcessed = 0;

                using (SQLiteCommand cmdSettings = new SQLiteCommand(source))
                {
                    cmdSettings.CommandText = $"SELECT {commaSeparatedColumnNames} FROM {tableName}" + (string.IsNullOrWhiteSpace(whereCondition) ? "" : $" WHERE {whereCondition}");
                    using (SQLiteDataReader rdr = cmdSettings.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // A new command for each source row keeps each row's parameters
                            // separate. Rows written before a failure are not removed by this
                            // method.
                            using (SQLiteCommand cmdWriteSettings = new SQLiteCommand(destination))
                            {
                                if(onConflict == OnConflict.Ignore)
                                {
                                    cmdWriteSettings.CommandText = $"INSERT OR IGNORE INTO {tableName} ({commaSeparatedColumnNames}) VALUES ";
                                }
                                else if(onConflict == OnConflict.Replace)
                                {
                                    cmdWriteSettings.CommandText = $"INSERT OR REPLACE INTO {tableName} ({commaSeparatedColumnNames}) VALUES ";
                                }
                                else
                                {
                                    cmdWriteSettings.CommandText = $"INSERT INTO {tableName} ({commaSeparatedColumnNames}) VALUES ";
                                }

                                // Values are built in column order so the placeholders line up
                                // with the column list. A NULL is written as a literal; other
                                // values become $v_i parameters bound with the reader's typed
                                // getter. For example, columns A (VARCHAR 'x'), B (NULL) and C
                                // (INTEGER 5) give VALUES ($v_0, NULL, $v_2), with $v_0 = "x" and
                                // $v_2 = 5L.
                                List<string> arrValues = new List<string>();
                                for (int i = 0; i < columnNames.Length; i++)
                                {
                                    // GetDataTypeName gives the declared column type, so
                                    // VARCHAR(255) or CHAR(36) match by prefix, while the integer
                                    // and date names must match exactly. All integer kinds are
                                    // read as Int64.
                                    string typeName = rdr.GetDataTypeName(i);

                                    if (rdr.IsDBNull(i))
                                    {
                                        arrValues.Add($"NULL");
                                    }
                                    else if (typeName.StartsWith("VARCHAR") || typeName.StartsWith("CHAR"))
                                    {
                                        arrValues.Add($"$v_{i}");
                                        cmdWriteSettings.Parameters.AddWithValue($"$v_{i}", rdr.GetString(i));
                                    }
                                    else if (typeName == "INTEGER" || typeName == "INT" || typeName == "TINYINT" || typeName == "SMALLINT")
                                    {
                                        arrValues.Add($"$v_{i}");
                                        cmdWriteSettings.Parameters.AddWithValue($"$v_{i}", rdr.GetInt64(i));
                                    }
                                    else if (typeName == "DATETIME")
                                    {
                                        arrValues.Add($"$v_{i}");
                                        cmdWriteSettings.Parameters.AddWithValue($"$v_{i}", rdr.GetDateTime(i));
                                    }
                                }

                                cmdWriteSettings.CommandText += $"({string.Join(", ", arrValues)}) ";

                                numberProcessed += cmdWriteSettings.ExecuteNonQuery();
                            }
                        }
                    }
                }

                // Zero and positive counts are returned alike; the branch only chooses the
                // message.
                if (numberProcessed == 0)
                {
                    Console.WriteLine($"No rows transferred from table {tableName}.");

                    return 0;
                }
                else
                {
                    Console.WriteLine($"Transferred {numberProcessed} rows from table {tableName}.");

                    return numberProcessed;
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                if (Verbose) Console.Write(exc.StackTrace);
                return -18;
            }
        }

        /// <summary>
        /// Only rows with a negative BackupDate are copied. Replace lets them overwrite destination
        /// rows that clash on a unique key.
        /// </summary>
        int TransferSettings(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "SystemSettings", "BackupDate < 0", OnConflict.Replace,
                "Key", "Category", "SValue", "IValue", "SDefault", "IDefault", "VarType", "BackupDate");
        }

        /// <summary>
        /// The 'passwordhistory' selection copies this DeviceCache table.
        /// </summary>
        int TransferDeviceCache(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "DeviceCache", null, OnConflict.Ignore,
                "DeviceGuid", "Hostname", "ContainerDistinguishedName", "Timestamp", "Value");
        }

        int TransferHistory(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "HistoryLog", null, OnConflict.Ignore,
                "Timestamp", "Action", "UserID", "Username", "Domain", "IPAddr", "Message");
        }

        /// <summary>
        /// The child tables keyed by SnapshotID are copied only when the parent copy inserted at
        /// least one row. If every snapshot already existed, or the parent copy failed with -18,
        /// both are skipped and 0 is returned. Child counts are printed by TransferTable but are
        /// not added to the result.
        /// </summary>
        int TransferPermissionsSnapshot(SQLiteConnection source, SQLiteConnection destination)
        {
            int snapshotsProcessed = TransferTable(source, destination, "UserContainerSnapshot", null, OnConflict.Ignore,
                "SnapshotID", "Timestamp", "Flags", "SnapshotName");

            if(snapshotsProcessed > 0)
            {
                TransferTable(source, destination, "UserContainerSnapshotData", null, OnConflict.Ignore,
                    "SnapshotID", "ContainerGUID", "UserGUID", "UserPermissions");
                TransferTable(source, destination, "UserContainerSnapshotDisplayName", null, OnConflict.Ignore,
                    "SnapshotID", "ContainerGUID", "DisplayName");

                return snapshotsProcessed;
            }

            return 0;
        }

        /// <summary>
        /// Same parent-first rule as the snapshots: group memberships, self-service entries and
        /// rate limits follow only if at least one User row was inserted. Only the user count is
        /// returned.
        /// </summary>
        int TransferUsersAndSettings(SQLiteConnection source, SQLiteConnection destination)
        {
            int usersProcessed = TransferUsers(source, destination);

            if(usersProcessed > 0)
            {
                TransferUserGroups(source, destination);

                TransferSelfService(source, destination);

                TransferRateLimits(source, destination);

                return usersProcessed;
            }
            return 0;
        }

        int TransferUsers(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "User", null, OnConflict.Ignore,
                "UserID", "Username", "Domain", "DisplayName", "Email", "GUID", "DistinguishedName", "Settings", "Created", "LastLogin", "LastIPAddr", "TwoFactorKey", "LanguageCode");
        }

        int TransferUserGroups(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "UserGroup", null, OnConflict.Ignore,
                "UserID", "GroupID");
        }

        int TransferSelfService(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "SelfService", null, OnConflict.Ignore,
                "UserID", "Hostname", "ContainerDistinguishedName", "GUID", "Options", "AuthoriserID", "Expiry", "TenantID");
        }

        int TransferRateLimits(SQLiteConnection source, SQLiteConnection destination)
        {
            return TransferTable(source, destination, "RateLimit", null, OnConflict.Ignore,
                "UserID", "Type", "Enabled", "MaxRequests", "PerValue", "PerUnit");
        }
    }
}
