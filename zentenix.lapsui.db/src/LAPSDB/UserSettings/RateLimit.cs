/*
 * Stores request limits in the SQLite RateLimit table, one row per (UserID, Type) pair, each
 * allowing MaxRequests within PerValue PerUnit. CreateTable and UpdateTable build the schema.
 * LoadByID, Insert, Update and Delete each work on a single row and open their own connection
 * through DatabaseSettings.GetConnection. LoadByUserID finds the limit that applies to a user from
 * the user's own row and the rows of groups the user belongs to. When several rows match, it
 * merges them through CombineResults into one effective limit whose RateLimitID is 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using zentenix.lapsui.db.common;
using zentenix.log;

namespace zentenix.lapsui.db.LAPSDB.UserSettings
{
    [DatabaseAttr(2, 2)]
    public class RateLimit : IDatabaseTable, IDatabaseCommon
    {
        /// <summary>
        /// Stored as an integer in the Type column. The extra names share the two base values, so
        /// GetPassword, Requests and PasswordRequest are all 0 and compare equal.
        /// </summary>
        public enum RateLimitType : int
        {
            PasswordRequest = 0,
            PasswordReset = 1,
            ReadPassword = PasswordRequest, GetPassword = PasswordRequest, Expire = PasswordReset, Requests = PasswordRequest, ResetPassword = PasswordReset // zentenix.lapsui.service's spellings
        }

        /// <summary>
        /// Stored as an integer in PerUnit. The order Minutes &lt; Hours &lt; Days matters, because
        /// CombineResults compares units with &lt;= to keep the shortest one.
        /// </summary>
        public enum RateLimitUnit : int
        {
            Minutes = 0,
            Hours = 1,
            Days = 2,
            Minute = Minutes, Hour = Hours, Day = Days // zentenix.lapsui.service's spellings
        }

        /// <summary>
        /// A new object allows 20 requests per 10 units. PerUnit starts at Minutes, the zero value
        /// of its enum, which equals DEFAULT_PER_UNIT.
        /// </summary>
        public const int DEFAULT_MAX_REQUESTS = 20;
        public const int DEFAULT_PER_VALUE = 10;
        public const RateLimitUnit DEFAULT_PER_UNIT = RateLimitUnit.Minutes;

        public long RateLimitID { get; set; }
        /// <summary>
        /// Holds a user's ID, or for a group limit the group's ID, which LoadByUserID matches
        /// against UserGroup.GroupID.
        /// </summary>
        public long UserID { get; set; }
        public RateLimitType Type { get; set; }
        /// <summary>
        /// Written as 1 or 0. On load, only a stored 1 counts as enabled.
        /// </summary>
        public bool Enabled { get; set; }
        public long MaxRequests { get; set; } = DEFAULT_MAX_REQUESTS;
        public long PerValue { get; set; } = DEFAULT_PER_VALUE;
        public RateLimitUnit PerUnit { get; set; }

        /// <summary>
        /// The UNIQUE (UserID, Type) pair is what lets Insert update an existing row on conflict.
        /// ON DELETE CASCADE removes a user's limits with the user when SQLite enforces foreign
        /// keys.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText =
                    // create the table
                    "CREATE TABLE IF NOT EXISTS RateLimit (" +
                        "RateLimitID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "UserID INTEGER NOT NULL, " +
                        "Type TINYINT NOT NULL, " +
                        "Enabled TINYINT NOT NULL, " +
                        "MaxRequests INTEGER NOT NULL, " +
                        "PerValue INTEGER NOT NULL, " +
                        "PerUnit TINYINT NOT NULL, " +
                        "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
                        "UNIQUE (UserID, Type) " +
                    "); " + 
                    "CREATE INDEX idx_ratelimit_userid ON RateLimit(UserID); ";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the UserID index, which CreateTable builds for new databases, to a database older
        /// than version 2. newVersion is not used.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            if (currentVersion < 2)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_ratelimit_userid ON RateLimit(UserID);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds one line such as "Rate Limit 5: User 3, Type ..., Enabled True, Max 20 Per 10
        /// Minutes.". Type and PerUnit print an enum name.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Rate Limit {0}: User {1}, Type {2}, Enabled {3}, Max {4} Per {5} {6}.",
                RateLimitID, UserID, Type, Enabled, MaxRequests, PerValue, PerUnit);
        }

        /// <summary>
        /// Returns true after filling every property from the row with this ID. Returns false and
        /// leaves the properties unchanged when no row matches.
        /// </summary>
        public bool LoadByID(long rowId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT RateLimitID, UserID, Type, Enabled, MaxRequests, PerValue, PerUnit FROM RateLimit WHERE RateLimitID = $rowid";
                    cmd.Parameters.AddWithValue("$rowid", rowId);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            RateLimitID = DatabaseHelpers.SafeGetInt64(rdr, 0);
                            UserID = DatabaseHelpers.SafeGetInt64(rdr, 1);
                            // Type keeps PasswordRequest only if TryParse rejects the text of the
                            // stored number. PerUnit below uses the same pattern with Minutes as
                            // its fallback.
                            Type = RateLimitType.PasswordRequest;
                            RateLimitType types = RateLimitType.PasswordRequest;
                            if (Enum.TryParse<RateLimitType>(DatabaseHelpers.SafeGetInt64(rdr, 2).ToString(), out types))
                            {
                                Type = types;
                            }
                            Enabled = DatabaseHelpers.SafeGetInt64(rdr, 3) == 1;
                            MaxRequests = DatabaseHelpers.SafeGetInt64(rdr, 4);
                            PerValue = DatabaseHelpers.SafeGetInt64(rdr, 5);
                            PerUnit = RateLimitUnit.Minutes;
                            RateLimitUnit units = RateLimitUnit.Minutes;
                            if (Enum.TryParse<RateLimitUnit>(DatabaseHelpers.SafeGetInt64(rdr, 6).ToString(), out units))
                            {
                                PerUnit = units;
                            }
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

        /// <summary>
        /// A row matches when its UserID is the user, or when it is a group whose UserGroup row
        /// lists the user. UserID and Type are set before the query, so they hold the requested
        /// values even when false is returned.
        /// </summary>
        public bool LoadByUserID(long userId, RateLimitType type)
            /// load an effective rate limit for user, taking to account group memebership
        {
            UserID = userId;
            Type = type;
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText =
                        "SELECT RateLimit.RateLimitID, RateLimit.UserID, RateLimit.Enabled, RateLimit.MaxRequests, RateLimit.PerValue, RateLimit.PerUnit " + 
                        "FROM RateLimit " +
                        "LEFT JOIN UserGroup ON UserGroup.GroupID = RateLimit.UserID " +
                        "WHERE (RateLimit.UserID = $userid OR UserGroup.UserID = $userid ) " +
                        "AND RateLimit.Type = $type ORDER BY COALESCE(0, UserGroup.GroupID) ASC ";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$type", (short)type);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        List<RateLimit> results = new List<RateLimit>();
                        while (rdr.Read())
                        {
                            RateLimit result = new RateLimit();
                            result.RateLimitID= DatabaseHelpers.SafeGetInt64(rdr, 0);
                            result.UserID = DatabaseHelpers.SafeGetInt64(rdr, 1);
                            // Type is not selected. Every row already matched it, so the parameter
                            // is copied in.
                            result.Type = type;
                            result.Enabled = DatabaseHelpers.SafeGetInt64(rdr, 2) == 1;
                            result.MaxRequests = DatabaseHelpers.SafeGetInt64(rdr, 3);
                            result.PerValue = DatabaseHelpers.SafeGetInt64(rdr, 4);
                            result.PerUnit = RateLimitUnit.Minutes;
                            RateLimitUnit units = RateLimitUnit.Minutes;
                            if (Enum.TryParse<RateLimitUnit>(DatabaseHelpers.SafeGetInt64(rdr, 5).ToString(), out units))
                            {
                                result.PerUnit = units;
                            }
                            results.Add(result);
                        }

                        if (results.Count == 0)
                        /// no record found
                        {
                            return false;
                        }
                        else if (results.Count == 1)
                        /// a single record, use it as it is
                        {
                            // A single row is used as it is, whether it belongs to the user or to
                            // a group, and even if it is disabled. UserID still becomes the
                            // requesting user, which LimitExceeded uses to count that user's
                            // registrations.
                            RateLimitID = results[0].RateLimitID;
                            UserID = userId;
                            Enabled = results[0].Enabled;
                            MaxRequests = results[0].MaxRequests;
                            PerValue = results[0].PerValue;
                            PerUnit = results[0].PerUnit;
                            return true;
                        }
                        else
                        /// multiple records, combine them to create the outcome
                        {
                            // RateLimitID is 0 here even when CombineResults returned the user's
                            // own row.
                            RateLimit rateLimit = CombineResults(userId, results);
                            RateLimitID = 0;
                            UserID = userId;
                            Enabled = rateLimit.Enabled;
                            MaxRequests = rateLimit.MaxRequests;
                            PerValue = rateLimit.PerValue;
                            PerUnit = rateLimit.PerUnit;
                            return true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty list. An enabled row owned by userId is returned at
        /// once, whatever group rows came before it. Otherwise enabled group rows are merged: the
        /// smallest MaxRequests wins, and PerValue comes from the row with the shortest unit, with
        /// a later row winning a tie. If every row is disabled, the result has Enabled false.
        /// Example: group rows of 10 per 5 Hours and 20 per 30 Minutes give 10 per 30 Minutes.
        /// </summary>
        public RateLimit CombineResults(long userId, List<RateLimit> results)
            /// combine more than one rate limit
        {
            RateLimit combined = null;
            if (results == null || results.Count == 0)
            {
                return combined;
            }
            combined = new RateLimit();
            combined.UserID = userId;

            /// start with the most generous meausure, then take the most expensive rate limit from the results
            combined.PerUnit = RateLimitUnit.Days;
            // A zero means no row has supplied a value yet. Days is the longest unit, so the unit
            // of the first enabled row always passes the <= test.
            combined.PerValue = 0;
            combined.MaxRequests = 0;
            foreach (var result in results)
            {
                if (result.Enabled)
                {
                    if (result.UserID == userId)
                    {
                        /// if user has a rule defined, use that instead of any groups
                        return result;
                    }
                    else
                    {
                        combined.Enabled = true;
                        combined.Type = result.Type;
                        if (combined.MaxRequests == 0 || result.MaxRequests < combined.MaxRequests)
                        {
                            /// combined max is 0 (not set) or we found a smaller value)
                            combined.MaxRequests = result.MaxRequests; 
                        }
                        /// keep the value pair with the smallest time unit
                        if (result.PerUnit <= combined.PerUnit)
                        {
                            combined.PerUnit = result.PerUnit;
                            combined.PerValue = result.PerValue;
                        }
                        else if (combined.PerValue == 0)
                        {
                            // This runs only when the row's unit is longer than the one kept and
                            // no PerValue has been taken yet. The value is then paired with the
                            // kept, shorter unit.
                            combined.PerValue = result.PerValue;
                        }
                    }
                }
            }
            return combined;
        }

        /// <summary>
        /// Reads back the ID of the row for this UserID and Type, of which the UNIQUE constraint
        /// allows at most one.
        /// </summary>
        private bool RefreshID()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "SELECT RateLimitID FROM RateLimit WHERE UserID = $userid AND RateLimit.Type = $type LIMIT 0,1";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$type", (short)Type);
                    RateLimitID = (long)cmd.ExecuteScalar();
                    return RateLimitID > 0;
                }
            }
        }

        /// <summary>
        /// Inserts a row or, when a row for the same UserID and Type already exists, overwrites its
        /// settings and keeps its ID. RefreshID then reads RateLimitID from the stored row, so the
        /// ID is right on both paths.
        /// </summary>
        public bool Insert()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO RateLimit (UserID, Type, Enabled, MaxRequests, PerValue, PerUnit) " + 
                        "VALUES ($userid, $type, $enabled, $maxreq, $perval, $perunit) " +
                        "ON CONFLICT (UserID, Type) " +
                        "DO UPDATE SET Enabled = excluded.Enabled, " +
                        "MaxRequests = excluded.MaxRequests, " +
                        "PerValue = excluded.PerValue, " +
                        "PerUnit = excluded.PerUnit";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$type", (int)Type);
                    cmd.Parameters.AddWithValue("$enabled", Enabled ? 1 : 0);
                    cmd.Parameters.AddWithValue("$maxreq", MaxRequests);
                    cmd.Parameters.AddWithValue("$perval", PerValue);
                    cmd.Parameters.AddWithValue("$perunit", (int)PerUnit);

                    if (cmd.ExecuteNonQuery() > 0) {
                        RefreshID();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Writes every column, UserID and Type included, to the row with this RateLimitID. Moving
        /// the row onto a (UserID, Type) pair that already exists breaks the UNIQUE constraint.
        /// </summary>
        public bool Update()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "UPDATE RateLimit SET UserID = $userid, Type = $type, Enabled = $enabled, MaxRequests = $maxreq, PerValue = $perval, PerUnit = $perunit WHERE RateLimitID = $rowid";
                    cmd.Parameters.AddWithValue("$rowid", RateLimitID);
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$type", (int)Type);
                    cmd.Parameters.AddWithValue("$enabled", Enabled ? 1 : 0);
                    cmd.Parameters.AddWithValue("$maxreq", MaxRequests);
                    cmd.Parameters.AddWithValue("$perval", PerValue);
                    cmd.Parameters.AddWithValue("$perunit", (int)PerUnit);

                    return (cmd.ExecuteNonQuery() > 0);
                }
            }
        }

        /// <summary>
        /// Returns false when nothing matched, which includes a combined limit whose ID is 0.
        /// </summary>
        public bool Delete()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "DELETE FROM RateLimit WHERE RateLimitID = $rowid";
                    cmd.Parameters.AddWithValue("$rowid", RateLimitID);
                    return (cmd.ExecuteNonQuery() > 0);
                }
            }
        }
    }
}
