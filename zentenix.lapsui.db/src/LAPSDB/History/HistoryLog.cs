/*
 * Stores and queries an audit history in a SQLite table where each row holds a UTC tick timestamp,
 * a flag-style action value, optional user details copied from the User table, a message and
 * optional metadata. CreateTable builds the schema for a new database, and UpdateTable upgrades an
 * older one step by step, ending with RestoreFromMetaData to rewrite older rows. Every insert path
 * opens its own connection and first writes to the application log unless the action carries the
 * Search bit. It then stores the row and, only when a row was added, echoes it to the Windows
 * event log if the action shares a bit with the static LogToWindowsEventLog mask. CountEntries and
 * ReadHistory use the same WHERE clause, so a count matches the rows that are paged.
 */
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using zentenix.system.Windows;
using zentenix.system.Localization;
using zentenix.log;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.History
{
    [DatabaseAttr(5, 2)]
    public class HistoryLog : IDatabaseTable
    {
        private const HistoryAction DO_NOT_LOG_TO_LOG_FILE_VALUES = HistoryAction.Search;

        public long LogID { get; set; }
        /// <summary>
        /// This is rebuilt from stored ticks, so its Kind is Unspecified even though inserts store
        /// UtcNow ticks.
        /// </summary>
        public DateTime Timestamp { get; set; }
        /// <summary>
        /// This is a flag value: queries match it with a bitwise AND against a mask, except
        /// RecentSearchTerms, which compares for equality.
        /// </summary>
        public HistoryAction Action { get; set; }
        public long UserID { get; set; }
        public string Username { get; set; }
        public string IPAddress { get; set; }
        public string Domain { get; set; }
        public string Message { get; set; }
        public string MetaData { get; set; }

        public void CreateTable(SQLiteConnection connection)
        {

            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                // Timestamps are stored as DateTime ticks in an INTEGER column. Deleting a User
                // sets UserID to NULL and keeps the history row. The version-3 step of UpdateTable
                // creates the same two indexes.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS HistoryLog " +
                    "(LogID INTEGER PRIMARY KEY AUTOINCREMENT, Timestamp INTEGER NOT NULL, Action INTEGER NOT NULL, UserID INTEGER NULL," +
                    " Username VARCHAR(1000) NULL, Domain VARCHAR(1000) NULL, IPAddr VARCHAR(64) NULL, Message VARCHAR(2500) NULL, Metadata VARCHAR(2500) NULL," +
                    " FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE SET NULL );" +
                    " CREATE INDEX idx_history_action ON HistoryLog(Action); CREATE INDEX idx_history_user ON HistoryLog(UserID); ";
                cmd.ExecuteNonQuery();
            }
        }        

        /// <summary>
        /// The steps are cumulative and ordered: each runs when currentVersion is below its number,
        /// so a version-1 database gets the IPAddr column, the indexes, the Metadata column and
        /// then the restore. The restore selects on Metadata, so it must come after that column
        /// exists. newVersion is not consulted.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // added IPAddress column
            if(currentVersion < 2)        
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                    cmd.CommandText = $"ALTER TABLE HistoryLog ADD COLUMN IPAddr VARCHAR(64) NULL";
                    cmd.ExecuteNonQuery();
            }

            // add db indexes -- this might take a while depending on the amount of entries in hl
            if (currentVersion < 3)
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = $"CREATE INDEX idx_history_action ON HistoryLog(Action); CREATE INDEX idx_history_user ON HistoryLog(UserID); ";
                    cmd.ExecuteNonQuery();
                }

            if(currentVersion < 4)
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                    cmd.CommandText = $"ALTER TABLE HistoryLog ADD COLUMN Metadata VARCHAR(2500) NULL";
                    cmd.ExecuteNonQuery();
            }

            // restore entries which were incorrectly stored as metadata vs message text
            if (currentVersion < 5)
                RestoreFromMetaData();
        }

        /// <summary>
        /// Deletes rows older than maxAgeDays and returns how many were deleted. With maxAgeDays 30
        /// the cutoff is the current UTC time minus 30 days, compared as ticks against the UTC
        /// ticks that inserts write. A negative value moves the cutoff into the future.
        /// </summary>
        public static long RemoveAgedEntries(int maxAgeDays)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "DELETE FROM HistoryLog WHERE Timestamp < $timestamp";
                    DateTime startDate = DateTime.UtcNow.AddDays(0 - maxAgeDays);
                    cmd.Parameters.AddWithValue("$timestamp", startDate.Ticks);
                    long rowsAffected = cmd.ExecuteNonQuery();
                    return rowsAffected;
                }
            }
        }

        public static long CountEntriesForUser(long userId, DateTime fromDate, HistoryAction includeActions)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // includeActions is a bit mask: a row counts when its Action shares any bit
                    // with it. The date bound is exclusive. Rows whose UserID was set to NULL
                    // never match.
                    cmd.CommandText = "SELECT COUNT(LogID) AS entrycount FROM HistoryLog WHERE (Action & $actfilter) > 0 AND Timestamp > $datestart AND UserID = $userid";
                    
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$datestart", fromDate.Ticks);
                    cmd.Parameters.AddWithValue("$actfilter", (long)includeActions);

                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        public static long CountEntries(DateTime? startDate, DateTime? endDate, string filter, HistoryAction actions)
        {
            // The search text loses any % and * and is wrapped in %, so "ad*min%" becomes
            // "%admin%", a substring match. An underscore is left as is and still matches any
            // single character in LIKE.
            if (string.IsNullOrWhiteSpace(filter))
                filter = null;
            else
                filter = $"%{filter.Replace("%","").Replace("*","")}%";

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // When $datestart is NULL the whole date test passes; otherwise both bounds
                    // are exclusive. A NULL filter skips the Username and Message match.
                    cmd.CommandText = "SELECT COUNT(LogID) AS entrycount FROM HistoryLog WHERE (Action & $actfilter) > 0 AND ( $datestart IS NULL OR ( Timestamp > $datestart AND Timestamp < $dateend ) ) AND ( $filter IS NULL OR Username LIKE $filter OR Message LIKE $filter )";

                    // A date filter applies only when both bounds are given, so a single bound is
                    // ignored.
                    if (!startDate.HasValue || !endDate.HasValue)
                    {
                        cmd.Parameters.AddWithValue("$datestart", DBNull.Value);
                        cmd.Parameters.AddWithValue("$dateend", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("$datestart", startDate.Value.Ticks);
                        cmd.Parameters.AddWithValue("$dateend", endDate.Value.Ticks);
                    }
                    
                    cmd.Parameters.AddWithValue("$filter", filter);
                    cmd.Parameters.AddWithValue("$actfilter", (long)actions);

                    return (long)cmd.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Turns one calendar day into the bounds 00:00:00 and 23:59:59, built from the date's
        /// components without time zone conversion, and passes them to the range overload. Because
        /// the bounds are exclusive, a row stamped exactly at midnight or after 23:59:59.000 falls
        /// outside.
        /// </summary>
        public static IReadOnlyList<HistoryLog> ReadHistory(DateTime? date, string filter, HistoryAction actions, int start = 0, int limit = 50)
        {
            DateTime? startDate = null, endDate = null;
            if (date.HasValue)
            {
                startDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, 0, 0, 0);
                endDate = new DateTime(date.Value.Year, date.Value.Month, date.Value.Day, 23, 59, 59);
            }
            return ReadHistory(startDate, endDate, filter, actions, start, limit);
        }

        public static IReadOnlyList<HistoryLog> ReadHistory(DateTime? startDate, DateTime? endDate, string filter, HistoryAction actions, int start = 0, int limit = 50)
        {
            if (string.IsNullOrWhiteSpace(filter))
                filter = null;
            else
                filter = $"%{filter.Replace("%", "").Replace("*", "")}%";

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Rows come newest first. SQLite's LIMIT $start, $limit skips start rows and
                    // then returns up to limit rows, so page 3 at 50 per page is start 100, limit
                    // 50.
                    cmd.CommandText = "SELECT LogID, Timestamp, Action, UserID, Username, Domain, IPAddr, Message, Metadata FROM HistoryLog WHERE (Action & $actfilter) > 0 AND ( $datestart IS NULL OR ( Timestamp > $datestart AND Timestamp < $dateend ) ) AND ( $filter IS NULL OR Username LIKE $filter OR Message LIKE $filter ) ORDER BY Timestamp DESC LIMIT $start, $limit";

                    if(!startDate.HasValue || !endDate.HasValue)
                    {
                        cmd.Parameters.AddWithValue("$datestart", DBNull.Value);
                        cmd.Parameters.AddWithValue("$dateend", DBNull.Value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue("$datestart", startDate.Value.Ticks );
                        cmd.Parameters.AddWithValue("$dateend", endDate.Value.Ticks );
                    }

                    cmd.Parameters.AddWithValue("$filter", filter);
                    cmd.Parameters.AddWithValue("$start", start);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    cmd.Parameters.AddWithValue("$actfilter", (long)actions);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<HistoryLog> entries = new List<HistoryLog>();

                        while (reader.Read())
                        {
                            // The ordinals follow the column order of the SELECT above, so both
                            // must change together.
                            HistoryLog log = new HistoryLog
                            {
                                LogID = reader.SafeGetInt64(0),
                                Timestamp = new DateTime( reader.SafeGetInt64(1) ),
                                Action = (HistoryAction)reader.SafeGetInt64(2),
                                UserID = reader.SafeGetInt64(3),
                                Username = reader.SafeGetString(4),
                                Domain = reader.SafeGetString(5),
                                IPAddress = reader.SafeGetString(6),
                                Message = reader.SafeGetString(7),
                                MetaData = reader.SafeGetString(8)
                            };
                            entries.Add(log);
                        }

                        return entries;
                    }
                }
            }
        }

        public static IReadOnlyList<string> RecentSearchTerms(long userId, int limit = 10, int maxAgeDays = 30)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // Action is matched by equality, not by bit. DISTINCT on Message drops
                    // repeated terms, and up to limit terms from the last maxAgeDays days for one
                    // user are returned, ordered by Timestamp descending.
                    cmd.CommandText = "SELECT DISTINCT Message FROM HistoryLog WHERE Action = $actsearch AND UserID = $userid AND Timestamp > $datelimit ORDER BY Timestamp DESC LIMIT 0, $limit";
                    cmd.Parameters.AddWithValue("$actsearch", (int)HistoryAction.Search);
                    DateTime startDate = DateTime.UtcNow.AddDays(0 - maxAgeDays);
                    cmd.Parameters.AddWithValue("$datelimit", startDate.Ticks);
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$limit", limit);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<string> entries = new List<string>();

                        while (reader.Read())
                        {
                            entries.Add(reader.SafeGetString(0));
                        }
                        return entries;
                    }
                }
            }
        }

        /// <summary>
        /// A bit mask of actions that are also written to the Windows event log after a successful
        /// insert. Until it is assigned it is zero, so no action matches.
        /// </summary>
        public static HistoryAction LogToWindowsEventLog;
        /// <summary>
        /// Removes &lt;strong&gt; tags from the message, puts the localized action name on the line
        /// before it, and passes ActionIndex for both numeric arguments, with the entry type from
        /// HistoryActionHelper. It returns WindowsEventLog.WriteEvent's result.
        /// </summary>
        public static bool WriteToWindowsEventLog(HistoryAction action, string message)
        {

            EventLogEntryType type = HistoryActionHelper.WindowsEventLogType(action);
            message = message.Replace("<strong>", string.Empty).Replace("</strong>", string.Empty);
            return WindowsEventLog.WriteEvent(type, ActionIndex(action), ActionIndex(action), ActionToString(action) + System.Environment.NewLine + message);
        }

        /// <summary>
        /// Maps the event log entry type to an application log category: Error becomes ERROR,
        /// FailureAudit becomes SECURITY, and any other type becomes INFO.
        /// </summary>
        private static LogCat ActionToLogCat(HistoryAction action)
        {
            EventLogEntryType type = HistoryActionHelper.WindowsEventLogType(action);
            switch (type)
            {
                case EventLogEntryType.Error: return LogCat.ERROR;
                case EventLogEntryType.FailureAudit: return LogCat.SECURITY;
            }
            return LogCat.INFO;
        }

        /// <summary>
        /// A userId of zero or less goes to the no-user path. The looked-up name only feeds the
        /// application and event log text; the stored row takes Username, Domain and LastIPAddr
        /// straight from the User table.
        /// </summary>
        public static bool Insert(HistoryAction action, long userId, string message)
        {
            if (userId <= 0)
                return InsertWithNoUser(action, message);

            string username = User.GetUsernameById(userId);
            if (string.IsNullOrWhiteSpace(username))
                username = "Unknown User";

            // Actions with the Search bit are kept out of the application log. This log line is
            // written before the insert, so it appears even when the insert adds no row.
            if ((action & HistoryAction.Search) == 0)
                Log.Write($"{message} (User: [{userId}] {username})", ActionToLogCat(action));

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // INSERT ... SELECT adds a row only when a User row with this UserID exists.
                    // With no match it inserts nothing, returns false and skips the event log.
                    cmd.CommandText = "INSERT INTO HistoryLog (Timestamp, Action, UserID, Username, Domain, IPAddr, Message, Metadata) " +
                        "SELECT $timestamp, $action, UserID, Username, Domain, User.LastIPAddr, $message, NULL FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$action", (long)action);
                    cmd.Parameters.AddWithValue("$message", message);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        if ((((long)action) & ((long)LogToWindowsEventLog)) > 0)
                            WriteToWindowsEventLog(action, $"User: ({userId}) {username}{System.Environment.NewLine}{message}");

                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Formats message with p before inserting. A bad format string, or any exception from the
        /// insert, is logged and returned as false instead of thrown.
        /// </summary>
        public static bool Insert(HistoryAction action, long userId, string message, params object[] p)
        {
            try
            {
                return Insert(action, userId, string.Format(message, p));
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception inserting History Log.", ex);
                return false;
            }
        }

        /// <summary>
        /// Stores the message with every user column NULL, so these rows never match the per-user
        /// queries.
        /// </summary>
        public static bool InsertWithNoUser(HistoryAction action, string message)
        {
            if ((action & HistoryAction.Search) == 0)
                Log.Write(message, ActionToLogCat(action));

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO HistoryLog (Timestamp, Action, UserID, Username, Domain, IPAddr, Message, Metadata) " +
                        "VALUES ($timestamp, $action, NULL, NULL, NULL, NULL, $message, NULL)";
                    cmd.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);
                    cmd.Parameters.AddWithValue("$action", (long)action);
                    cmd.Parameters.AddWithValue("$message", message);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        if ((((long)action) & ((long)LogToWindowsEventLog)) > 0)
                            WriteToWindowsEventLog(action, message);

                        return true;
                    }
                    return false;
                }
            }
        }

        // only used to determine what entries need restoring
        private struct IncorrectHLEntryForRemediation
        {
            public long LogID;
            public string Message;
            public string Metadata;
        }
        /// <summary>
        /// Selects rows whose Message contains the literal text {0} and whose Metadata is not NULL.
        /// In this SQL literal the braces are plain characters.
        /// </summary>
        private static IReadOnlyList<IncorrectHLEntryForRemediation> GetIncorrectEntriesWithMetadata()
        {
            // get a list of all entries which:
            // 1) contain {0} in the Message column, indicating that the MetaData is incorrectly stored in the Message
            // 2) Has a non null Metadata value

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT LogID, Message, Metadata FROM HistoryLog WHERE Message LIKE '%{0}%' AND Metadata IS NOT NULL";
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<IncorrectHLEntryForRemediation> entries = new List<IncorrectHLEntryForRemediation>();

                        while (reader.Read())
                        {
                            entries.Add(new IncorrectHLEntryForRemediation
                            {
                                LogID = reader.SafeGetInt64(0),
                                Message = reader.SafeGetString(1),
                                Metadata = reader.SafeGetString(2)
                            });
                        }

                        return entries;
                    }
                }
            }
        }

        /// <summary>
        /// For each row found, formats Message with Metadata as the {0} argument and clears
        /// Metadata: Message "Viewed {0}" with Metadata "PC01" becomes "Viewed PC01". One command
        /// is reused, with its parameters cleared for each row. A Message that holds another
        /// placeholder such as {1}, or unbalanced braces, makes string.Format throw. That ends the
        /// loop, keeps the rows already updated and leaves the later ones unchanged.
        /// </summary>
        private static void RestoreFromMetaData()
        {
            var entries = GetIncorrectEntriesWithMetadata();
            if (entries.Count == 0)
                return;

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    int restored = 0;
                    foreach(var entry in entries)
                    {
                        cmd.CommandText = "UPDATE HistoryLog SET Message = $message, Metadata = NULL WHERE LogID = $logid";
                        cmd.Parameters.Clear();
                        string message = string.Format(entry.Message, entry.Metadata);
                        cmd.Parameters.AddWithValue("$message", message);
                        cmd.Parameters.AddWithValue("$logid", entry.LogID);
                        if(cmd.ExecuteNonQuery() > 0)
                            restored++;
                    }

                    // log it
                    if (restored > 0)
                        Log.Write($"Restored {restored} History Log entries from incorrect Metadata storage.", LogCat.INFO);
                    else
                        Log.Write($"No History Log entries were found which required restoring from incorrect Metadata storage.", LogCat.INFO);
                }
            }
        }

        /// <summary>
        /// This is the no-user insert that also stores metadata. A null message is logged as an
        /// empty string but stored as given.
        /// </summary>
        public static bool InsertWithMetaData(HistoryAction action, string message, string metadata) 
        {
            if ((action & HistoryAction.Search) == 0)
                Log.Write(message ?? "", ActionToLogCat(action));

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO HistoryLog (Timestamp, Action, UserID, Username, Domain, IPAddr, Message, Metadata) " +
                        "VALUES ($timestamp, $action, NULL, NULL, NULL, NULL, $message, $metadata)";
                    cmd.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);
                    cmd.Parameters.AddWithValue("$action", (long)action);
                    cmd.Parameters.AddWithValue("$message", message);
                    cmd.Parameters.AddWithValue("$metadata", metadata);
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        if ((((long)action) & ((long)LogToWindowsEventLog)) > 0)
                            WriteToWindowsEventLog(action, message);

                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Follows the same flow as the user overload of Insert and also stores metadata in the
        /// row. A userId of zero or less falls back to the no-user overload, which is where
        /// HLActionBase.Insert lands for actions with no user.
        /// </summary>
        public static bool InsertWithMetaData(HistoryAction action, long userId, string message, string metadata)
        {
            if (userId <= 0)
                return InsertWithMetaData(action, message, metadata);

            string username = User.GetUsernameById(userId);
            if (string.IsNullOrWhiteSpace(username))
                username = "Unknown User";

            if ((action & HistoryAction.Search) == 0)
                Log.Write($"{message} (User: [{userId}] {username})", ActionToLogCat(action));

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO HistoryLog (Timestamp, Action, UserID, Username, Domain, IPAddr, Message, Metadata) " +
                        "SELECT $timestamp, $action, UserID, Username, Domain, User.LastIPAddr, $message, $metadata FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.Ticks);
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$action", (long)action);
                    cmd.Parameters.AddWithValue("$message", message);
                    cmd.Parameters.AddWithValue("$metadata", metadata);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        if ((((long)action) & ((long)LogToWindowsEventLog)) > 0)
                            WriteToWindowsEventLog(action, $"User: ({userId}) {username}{System.Environment.NewLine}{message}");

                        return true;
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Records the search term as the message. The Search bit keeps it out of the application
        /// log, and RecentSearchTerms reads these rows back.
        /// </summary>
        public static bool Search(long userId, string searchTerm)
        {
            return Insert(HistoryAction.Search, userId, searchTerm);
        }

        /// <summary>
        /// HistoryActionHelper.OnlyHiddenItems first reduces the mask. If nothing is left, the call
        /// counts as done and returns true; otherwise it returns true only when at least one row
        /// was deleted.
        /// </summary>
        public static bool DeleteHiddenStatusEntries(long userId, HistoryAction includeActions)
        {
            includeActions = HistoryActionHelper.OnlyHiddenItems(includeActions);
            if (includeActions == HistoryAction.None)
                return true; // nothing to delete :)

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "DELETE FROM HistoryLog WHERE (Action & $actfilter) > 0 AND UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$actfilter", (long)includeActions);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public static bool ModifyConfig(long userId, string message)
        {
            return Insert(HistoryAction.ModifyConfig, userId, message);
        }

        /// <summary>
        /// Unlike the params overload of Insert, this passes any format exception on to the caller,
        /// as the other formatting overloads below also do.
        /// </summary>
        public static bool ModifyConfig(long userId, string message, params object[] p)
        {
            return Insert(HistoryAction.ModifyConfig, userId, string.Format(message, p));
        }

        public static bool Information(string message)
        {
            return InsertWithNoUser(HistoryAction.Information, message);
        }
        public static bool Information(string message, params object[] args)
        {
            return Information(string.Format(message, args));
        }

        public static bool Security(long userId, string message)
        {
            return Insert(HistoryAction.Security, userId, message);
        }
        /// <summary>
        /// With a userId of zero or less, Insert stores the entry without user details.
        /// </summary>
        public static bool Security(long userId, string message, params object[] args)
        {
            return Insert(HistoryAction.Security, userId, string.Format(message, args));
        }

        public static bool Security(string message)
        {
            return InsertWithNoUser(HistoryAction.Security, message);
        }
        public static bool Security(string message, params object[] args)
        {
            return Security(string.Format(message, args));
        }

        public static bool Error(string message)
        {
            return InsertWithNoUser(HistoryAction.Error, message);
        }
        /// <summary>
        /// Adds the exception's message after a colon: "Sync failed" with the exception message
        /// "Access denied" stores "Sync failed: Access denied".
        /// </summary>
        public static bool Error(string message, Exception ex)
        {
            return Error(message + ": " + ex.Message);
        }
        public static bool Error(string message, params object[] args)
        {
            return Error(string.Format(message, args));
        }

        /// <summary>
        /// Returns the action's position in Enum.GetValues, which lists members by unsigned value,
        /// rather than the value itself. A value not defined as a member is not found, gives -1 and
        /// maps to 0.
        /// </summary>
        public static short ActionIndex(HistoryAction action)
        {
            Type type = action.GetType();
            int index = Array.IndexOf(Enum.GetValues(type), action);
            if (index < 0 || index > short.MaxValue)
                index = 0;

            return (short)index;
        }

        /// <summary>
        /// Looks up the action's localized name in the system language, using the key from
        /// HistoryActionHelper.
        /// </summary>
        public static string ActionToString(HistoryAction action)
        {
            return Language.GetSystemLanguage().GetString(HistoryActionHelper.ActionLanguageString(action));
        }
    }
}
