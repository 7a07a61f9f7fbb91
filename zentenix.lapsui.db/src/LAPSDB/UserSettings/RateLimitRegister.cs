/*
 * Records each rate-limited request as a timestamped row in RateLimitRegister and decides whether
 * the user is over the effective limit taken from RateLimit. Register first resolves that limit
 * through RateLimit.LoadByUserID, and writes nothing when no limit applies or it is disabled.
 * Otherwise it inserts a row for the current request, and LimitExceeded then counts the user's
 * rows inside the sliding window. Because the insert comes first, the request being checked is
 * part of the count, and refused requests are recorded as well.
 */
using System;
using System.Data.SQLite;
using zentenix.lapsui.db.common;
using zentenix.log;

namespace zentenix.lapsui.db.LAPSDB.UserSettings
{
    [DatabaseAttr(2, 2)]
    public class RateLimitRegister : IDatabaseTable
    {
        /// <summary>
        /// The alias names share the value of LimitExceeded, so either spelling means 2.
        /// </summary>
        public enum RegisterReturn : int
        {
            NotRateLimited = 0,
            LimitNotExceeded = 1,
            LimitExceeded = 2,
            NotRegisteredLimitExceeded = LimitExceeded, RateLimitExceeded = LimitExceeded, // zentenix.lapsui.service's spellings
        }

        public long RegisterID { get; set; }
        public long UserID { get; set; }
        public RateLimit.RateLimitType Type { get; set; }
        /// <summary>
        /// Stored as the Ticks of a UTC DateTime in an INTEGER column, so the window test in SQL
        /// compares plain numbers.
        /// </summary>
        public DateTime Timestamp { get; set; }

        public void CreateTable(SQLiteConnection connection)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(connection))
            {
                cmd.CommandText =
                    // create the table
                    "CREATE TABLE IF NOT EXISTS RateLimitRegister (" +
                        "RegisterID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                        "UserID INTEGER NOT NULL, " +
                        "Type SMALLINT NOT NULL, " +
                        "Timestamp INTEGER NOT NULL, " +
                        "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE " +
                    "); " + 
                    "CREATE INDEX idx_ratelimitreg_userid_type ON RateLimitRegister(UserID, Type); ";
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds the (UserID, Type) index, which the filters in LimitExceeded use, to databases
        /// older than version 2.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            if (currentVersion < 2)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_ratelimitreg_userid_type ON RateLimitRegister(UserID, Type);";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// RegisterID comes from LastInsertRowId, which belongs to this connection, so it must be
        /// read before the connection is disposed.
        /// </summary>
        public bool Insert()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "INSERT INTO RateLimitRegister (UserID, Type, Timestamp) " +
                        "VALUES ($userid, $type, $timestamp)";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$type", (int)Type);
                    cmd.Parameters.AddWithValue("$timestamp", Timestamp.Ticks);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        RegisterID = connection.LastInsertRowId;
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
        /// lockReleaseTime stays zero unless the limit is exceeded. A failed insert is only logged,
        /// and the check then runs on the rows already stored.
        /// </summary>
        public static RegisterReturn Register(long userId, RateLimit.RateLimitType type, out TimeSpan lockReleaseTime)
        {
            lockReleaseTime = new TimeSpan(0);

            RateLimit rateLimit = new RateLimit();
            // LoadByUserID also sets rateLimit.UserID and Type to the requested values.
            // LimitExceeded therefore counts this user's own registrations even when the limit
            // came from a group.
            bool rateLimited = rateLimit.LoadByUserID(userId, type);
            if (!rateLimited || !rateLimit.Enabled)
            {
                return RegisterReturn.NotRateLimited;
            }

            /// create the registration
            RateLimitRegister registration = new RateLimitRegister
                {
                    UserID = userId,
                    Type = type,
                    Timestamp = DateTime.UtcNow
                };
            bool registered = registration.Insert();
            if (!registered)
            {
                Log.Write("Failed to create Rate Limit registration.", LogCat.Error);
            }

            // now check the rate limits
            if (LimitExceeded(rateLimit, out lockReleaseTime))
            {
                return RegisterReturn.LimitExceeded;
            }
            else
            {
                return RegisterReturn.LimitNotExceeded;
            }
        }

        /// <summary>
        /// Counts the user's registrations newer than the cutoff and, through the joined subquery,
        /// finds the oldest of them. Example: a limit of 20 per 10 Minutes checked at 12:00 gives a
        /// cutoff of 11:50, so only rows after 11:50 count. A unit outside the three cases leaves
        /// the cutoff at now.
        /// </summary>
        private static bool LimitExceeded(RateLimit rateLimit, out TimeSpan lockReleaseTime)
        {
            lockReleaseTime = new TimeSpan(0);
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText =
                        "SELECT COUNT(ratecount.RegisterID) as count, oldest.Timestamp " +
                        "FROM RateLimitRegister ratecount JOIN " +
                        "( SELECT Timestamp FROM RateLimitRegister WHERE UserID = $userid AND Type = $type AND Timestamp > $cutoff " +
                        "ORDER BY Timestamp ASC LIMIT 0,1 ) AS oldest " +
                        "WHERE ratecount.UserID = $userid AND ratecount.Type = $type AND ratecount.Timestamp > $cutoff " +
                        "ORDER BY ratecount.Timestamp ASC";
                    cmd.Parameters.AddWithValue("$userid", rateLimit.UserID);
                    cmd.Parameters.AddWithValue("$type", (int)(rateLimit.Type));
                    DateTime cutoff = DateTime.UtcNow;
                    switch (rateLimit.PerUnit)
                    {
                        case RateLimit.RateLimitUnit.Minutes:
                            cutoff = cutoff.AddMinutes(0 - rateLimit.PerValue);
                            break;
                        case RateLimit.RateLimitUnit.Hours:
                            cutoff = cutoff.AddHours(0 - rateLimit.PerValue);
                            break;
                        case RateLimit.RateLimitUnit.Days:
                            cutoff = cutoff.AddDays(0 - rateLimit.PerValue);
                            break;
                        default:
                            break;
                    }
                    cmd.Parameters.AddWithValue("$cutoff", cutoff.Ticks);
                    using (SQLiteDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            // > is used because the current request is already counted. With a
                            // maximum of 20, the 20th request in the window is allowed and the
                            // 21st is reported as exceeding the limit.
                            if (DatabaseHelpers.SafeGetInt64(rdr, 0) > rateLimit.MaxRequests)
                            {
                                // The lock lasts until the oldest counted row leaves the window.
                                // Example: with the oldest row at 11:52, a 10 minute window and a
                                // check at 12:00, lockReleaseTime is 2 minutes. The rebuilt
                                // DateTime has no Kind, and subtraction uses ticks only, so both
                                // UTC values line up.
                                DateTime oldest = new DateTime(DatabaseHelpers.SafeGetInt64(rdr,1));
                                switch (rateLimit.PerUnit)
                                {
                                    case RateLimit.RateLimitUnit.Minutes:
                                        lockReleaseTime = oldest.AddMinutes(rateLimit.PerValue) - DateTime.UtcNow;
                                        break;
                                    case RateLimit.RateLimitUnit.Hours:
                                        lockReleaseTime = oldest.AddHours(rateLimit.PerValue) - DateTime.UtcNow;
                                        break;
                                    case RateLimit.RateLimitUnit.Days:
                                        lockReleaseTime = oldest.AddDays(rateLimit.PerValue) - DateTime.UtcNow;
                                        break;
                                    default:
                                        break;
                                }
                                return true;
                            } else
                            {
                                return false;
                            }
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
}
