/*
 * Stores and queries per-user notification subscriptions on directory containers in a SQLite
 * table, and finds which subscriptions are due to be told about read and reset actions.
 * Subscriptions are written through upserts keyed on the user and container pair, either for one
 * container or for a container and every descendant reached by a recursive query over ADContainer.
 * Settings are stored as an integer bit mask, while MaxFrequency and LastNotified are stored as
 * tick counts and turned back into minutes and DateTime values when loaded. LoadPending joins
 * subscriptions with NotificationAction rows, and UpdateLastNotification writes the timestamp that
 * the next LoadPending call compares against.
 */
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.log;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text.RegularExpressions;

namespace zentenix.lapsui.db.LAPSDB.UserSettings
{
    /// <summary>
    /// One row of the Notifications table, plus static helpers that work on the table directly; the
    /// instance form is filled by the Load methods and carries the extra display fields
    /// SubscribedUser and ContainerPath.
    /// </summary>
    [DatabaseAttr(3, 2)]
    public class Notifications : IDatabaseTable
    {
        /// <summary>
        /// Used as a bit mask: LoadPending tests each bit on its own, so a stored value of 3 means
        /// notify on both read and reset even though no member is named for 3.
        /// </summary>
        public enum NotificationSettings
        {
            /// <summary>
            /// AddNotification and AddNotificationWithChildren treat None as a request to delete
            /// the subscription rather than store it.
            /// </summary>
            None = 0,
            OnRead = 1,
            OnReset = 2,
            /// <summary>
            /// The alias members share the numeric values of OnRead and OnReset, so parsing any of
            /// these names gives the same stored integer.
            /// </summary>
            NotifyOnRead = OnRead, NotifyOnReset = OnReset, // zentenix.lapsui.service Ajax spellings
            OnPasswordRead = OnRead, OnPasswordReset = OnReset, // zentenix.lapsui.service JSON spellings
        }

        /// <summary>
        /// Assigned by SQLite's AUTOINCREMENT key on insert; upserts that hit an existing user and
        /// container pair keep the old ID.
        /// </summary>
        public long NotificationID { get; set; }
        public long UserID { get; set; }
        public long ContainerID { get; set; }
        /// <summary>
        /// Free text in which addresses are matched as whole words; RemoveNotification(string,
        /// long) treats ';' as the separator when it strips an address out.
        /// </summary>
        public string AdditionalRecipients { get; set; }
        /// <summary>
        /// Written to the database as a short cast of the enum and read back by parsing the stored
        /// integer's text.
        /// </summary>
        public NotificationSettings Settings { get; set; }
        /// <summary>
        /// Null when the stored tick count is zero or below; otherwise built from ticks of
        /// DateTime.UtcNow written by UpdateLastNotification, with the DateTime kind left
        /// unspecified on load.
        /// </summary>
        public DateTime? LastNotified { get; set; }
        /// <summary>
        /// Held here in whole minutes but stored as TimeSpan ticks, so 30 minutes is stored as
        /// 18,000,000,000 and rounds back to 30 on load.
        /// </summary>
        public int MaxFrequency { get; set; }

        /// <summary>
        /// Bounds in minutes for MaxFrequency: 1 minute up to 1440 minutes (one day), with 30 as
        /// the default; the insert methods here do not apply them themselves.
        /// </summary>
        public const int MIN_MAX_FREQUENCY_MINS = 1;
        public const int MAX_MAX_FREQUENCY_MINS = 1440;
        public const int DEFAULT_MAX_FREQUENCY_MINS = 30;

        /// <summary>
        /// Set only by LoadForAdditionalRecipient: the user's display name, or "domain/username"
        /// when the display name is blank.
        /// </summary>
        public string SubscribedUser = null;
        /// <summary>
        /// The container's distinguished name, set by Load(long) and LoadForAdditionalRecipient but
        /// not by the instance Load.
        /// </summary>
        public string ContainerPath = null;

        /// <summary>
        /// One row of LoadPending's result: a subscription joined with one matching action on its
        /// container, so a single subscription can give several of these.
        /// </summary>
        public struct ContainerNotifications
        {
            public long NotificationID { get; set; }
            public long NotificationUserID { get; set; }
            public string Email { get; set; }
            public long ContainerID { get; set; }
            public string AdditionalRecipients { get; set; }
            public string ContainerName { get; set; }
            public string ContainerDN { get; set; }
            /// <summary>
            /// Cast directly from the stored integer, so a value with no named member still becomes
            /// an ActionType.
            /// </summary>
            public NotificationAction.ActionType Type { get; set; }
            public long ActionUser { get; set; }
            public string Hostname { get; set; }
            /// <summary>
            /// Built from the action's stored tick count, which LoadPending also compares directly
            /// with the subscription's LastNotified ticks.
            /// </summary>
            public DateTime ActionTime { get; set; }
            public string ActionUserDomain { get; set; }
            public string ActionUsername { get; set; }
        }

        /// <summary>
        /// Creates the table with indexes on UserID and ContainerID; the UNIQUE pair constraint is
        /// what every ON CONFLICT upsert in this class relies on.
        /// </summary>
        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(connection))
            {
                // Foreign keys are declared to cascade, so deleting a user or container removes
                // its subscriptions wherever the connection enforces foreign keys.
                command.CommandText = "CREATE TABLE IF NOT EXISTS Notifications (" +
                    "NotificationID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "UserID INTEGER NOT NULL, " +
                    "ContainerID INTEGER NOT NULL, " +
                    "AdditionalRecipients VARCHAR(2000) NULL, " +
                    "Settings INTEGER NOT NULL, " +
                    "LastNotified INTEGER NULL, " +
                    "MaxFrequency INTEGER NOT NULL, " +
                    "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
                    "FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, " +
                    "UNIQUE (UserID, ContainerID) " +
                    "); " +
                    "CREATE INDEX idx_notification_userid ON Notifications(UserID); " +
                    "CREATE INDEX idx_notification_containerid ON Notifications(ContainerID); ";

                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Brings an existing table up to the current schema step by step from currentVersion.
        /// </summary>
        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // The checks are cumulative, so a version 1 table first gains the AdditionalRecipients
            // column and then the two indexes.
            if (currentVersion < 2)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "ALTER TABLE Notifications ADD AdditionalRecipients VARCHAR(2000) NULL";

                    command.ExecuteNonQuery();
                }
            }

            // Adds the same two indexes that CreateTable makes for new tables.
            if (currentVersion < 3)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "CREATE INDEX idx_notification_userid ON Notifications(UserID); " +
                        "CREATE INDEX idx_notification_containerid ON Notifications(ContainerID); ";

                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Fills this instance from the row for one user and container pair and returns true, or
        /// returns false and leaves every property as it was when no row exists.
        /// </summary>
        public bool Load(long userId, long containerId)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT " +
                        "NotificationID, " +
                        "UserID, " +
                        "ContainerID, " +
                        "AdditionalRecipients, " +
                        "Settings, LastNotified, " +
                        "MaxFrequency " +
                        "FROM Notifications " +
                        "WHERE UserID = $userid " +
                        "AND ContainerID = $containerid";

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$containerid", containerId);

                    using (var reader = command.ExecuteReader())
                    {
                        // At most one row can match because of the UNIQUE (UserID, ContainerID)
                        // constraint.
                        if (reader.Read())
                        {
                            NotificationID = DatabaseHelpers.SafeGetInt64(reader, 0);
                            UserID = DatabaseHelpers.SafeGetInt64(reader, 1);
                            ContainerID = DatabaseHelpers.SafeGetInt64(reader, 2);
                            AdditionalRecipients = DatabaseHelpers.SafeGetString(reader, 3);

                            NotificationSettings outVal = NotificationSettings.None;
                            // Parsing the integer's text accepts any numeric value, named or not;
                            // only when parsing fails does Settings keep its earlier value.
                            if (Enum.TryParse(DatabaseHelpers.SafeGetInt64(reader, 4).ToString(), out outVal))
                            {
                                this.Settings = outVal;
                            }

                            long lastNotifiedTicks = DatabaseHelpers.SafeGetInt64(reader, 5);
                            // Zero or a negative count means the subscription has never been
                            // notified.
                            if (lastNotifiedTicks > 0)
                            {
                                LastNotified = new DateTime(lastNotifiedTicks);
                            }
                            else
                            {
                                LastNotified = null;
                            }

                            // MaxFrequency is stored as ticks; for example 18,000,000,000 ticks is
                            // 30.0 minutes, and Math.Round turns partial minutes into whole ones.
                            long maxFreqTicks = DatabaseHelpers.SafeGetInt64(reader, 6);
                            var timespan = new TimeSpan(maxFreqTicks);
                            MaxFrequency = (int)Math.Round(timespan.TotalMinutes);

                            // The reader is not advanced again, so only the first row is used.
                            return true;
                        }
                        else
                            return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns every subscription of one user, sorted by the container's distinguished name and
        /// carrying that name in ContainerPath.
        /// </summary>
        public static IReadOnlyList<Notifications> Load(long userId)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The inner join means a subscription whose container row is missing from
                    // ADContainer is left out of the result.
                    command.CommandText = "SELECT " +
                        "NotificationID, " +
                        "Notifications.UserID, " +
                        "Notifications.ContainerID, " +
                        "Notifications.AdditionalRecipients, " +
                        "Notifications.Settings, " +
                        "Notifications.LastNotified, " +
                        "Notifications.MaxFrequency, " +
                        "ADContainer.DistinguishedName " +
                        "FROM Notifications " +
                        "JOIN ADContainer ON ADContainer.ContainerID = Notifications.ContainerID " +
                        "WHERE Notifications.UserID = $userid " +
                        "ORDER BY ADContainer.DistinguishedName ASC";

                    command.Parameters.AddWithValue("$userid", userId);

                    using (var reader = command.ExecuteReader())
                    {
                        // No rows gives an empty list, not null.
                        List<Notifications> notificationList = new List<Notifications>();

                        while (reader.Read())
                        {
                            Notifications newNotification = new Notifications();
                            newNotification.NotificationID = DatabaseHelpers.SafeGetInt64(reader, 0);
                            newNotification.UserID = DatabaseHelpers.SafeGetInt64(reader, 1);
                            newNotification.ContainerID = DatabaseHelpers.SafeGetInt64(reader, 2);
                            newNotification.AdditionalRecipients = DatabaseHelpers.SafeGetString(reader, 3);

                            NotificationSettings outVal = NotificationSettings.None;
                            if (Enum.TryParse(DatabaseHelpers.SafeGetInt64(reader, 4).ToString(), out outVal))
                            {
                                newNotification.Settings = outVal;
                            }

                            long lastNotifiedTicks = DatabaseHelpers.SafeGetInt64(reader, 5);
                            if (lastNotifiedTicks > 0)
                            {
                                newNotification.LastNotified = new DateTime(lastNotifiedTicks);
                            }
                            else
                            {
                                newNotification.LastNotified = null;
                            }

                            long maxFreqTicks = DatabaseHelpers.SafeGetInt64(reader, 6);
                            var timespan = new TimeSpan(maxFreqTicks);
                            newNotification.MaxFrequency = (int)Math.Round(timespan.TotalMinutes);

                            // Column 7 is the distinguished name taken from the join.
                            newNotification.ContainerPath = DatabaseHelpers.SafeGetString(reader, 7);

                            notificationList.Add(newNotification);
                        }

                        return notificationList;
                    }
                }
            }
        }

        /// <summary>
        /// Finds subscriptions that list recipientEmail among their additional recipients, across
        /// all containers when containerId is 0 or for one container otherwise.
        /// </summary>
        public static IReadOnlyList<Notifications> LoadForAdditionalRecipient(string recipientEmail, long containerId = 0)
        {
            // Logs each call with both arguments, at the ERROR category used throughout this
            // method.
            Log.Write("LoadForAdditionalRecipient({0}, {1})", LogCat.ERROR, recipientEmail, containerId);

            // A blank address would otherwise turn into the pattern '%%' and match every row with
            // any recipients.
            if (string.IsNullOrWhiteSpace(recipientEmail))
            {
                return new List<Notifications>();
            }

            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The LIKE test is only a coarse filter; rows it lets through are checked
                    // again with a word-boundary regex below.
                    command.CommandText = "SELECT " +
                        "NotificationID, " +
                        "Notifications.UserID, " +
                        "Notifications.ContainerID, " +
                        "Notifications.AdditionalRecipients, " +
                        "Notifications.Settings, " +
                        "Notifications.LastNotified, " +
                        "Notifications.MaxFrequency, " +
                        "ADContainer.DistinguishedName, " +
                        "User.Domain, " +
                        "User.Username, " +
                        "User.DisplayName " +
                        "FROM Notifications " +
                        "JOIN User ON User.UserID = Notifications.UserID " +
                        "JOIN ADContainer ON ADContainer.ContainerID = Notifications.ContainerID " +
                        "WHERE Notifications.AdditionalRecipients LIKE $recipemail " +
                        "AND ( $container = 0 OR Notifications.ContainerID = $container )" +
                        "ORDER BY ADContainer.DistinguishedName ASC";

                    // Wrapping the address in '%' makes LIKE match it anywhere in the recipient
                    // text, including inside a longer address.
                    string recipMail = "%" + recipientEmail + "%";

                    command.Parameters.AddWithValue("$recipemail", recipMail);
                    // Passing 0 makes the '$container = 0' branch true, so the container filter
                    // drops out.
                    command.Parameters.AddWithValue("$container", containerId);

                    // Columns are read by name through this wrapper, so the SELECT order does not
                    // matter below.
                    using (var reader = new SQLiteDataReaderEx(command.ExecuteReader()))
                    {
                        List<Notifications> notificationList = new List<Notifications>();

                        while (reader.Read())
                        {
                            string addRecips = reader.SafeGetString("AdditionalRecipients", logExceptions: true);
                            Log.Write("Additional Recipients: {0}", LogCat.ERROR, addRecips);

                            // Rows with blank recipient text are skipped and logged.
                            if (string.IsNullOrWhiteSpace(addRecips))
                            {
                                Log.Write("Null", LogCat.ERROR);
                                continue;
                            }

                            if (!Regex.IsMatch(addRecips, @"\b" + Regex.Escape(recipientEmail) + @"\b"))
                            {
                                Log.Write("No Match for {0}", LogCat.ERROR, recipientEmail);
                                continue;
                            }

                            Notifications newNotification = new Notifications();
                            newNotification.NotificationID = reader.SafeGetInt64("NotificationID", logExceptions: true);
                            newNotification.UserID = reader.SafeGetInt64("UserID", logExceptions: true);
                            newNotification.ContainerID = reader.SafeGetInt64("ContainerID", logExceptions: true);
                            // The recipient text already read for the match is stored rather than
                            // being read a second time.
                            newNotification.AdditionalRecipients = addRecips;

                            NotificationSettings outVal = NotificationSettings.None;
                            if (Enum.TryParse(reader.SafeGetInt64("Settings", logExceptions: true).ToString(), out outVal))
                            {
                                newNotification.Settings = outVal;
                            }

                            long lastNotifiedTicks = reader.SafeGetInt64("LastNotified", logExceptions: true);
                            if (lastNotifiedTicks > 0)
                            {
                                newNotification.LastNotified = new DateTime(lastNotifiedTicks);
                            }
                            else
                            {
                                newNotification.LastNotified = null;
                            }

                            long maxFreqTicks = reader.SafeGetInt64("MaxFrequency", logExceptions: true);
                            var timespan = new TimeSpan(maxFreqTicks);
                            newNotification.MaxFrequency = (int)Math.Round(timespan.TotalMinutes);

                            newNotification.ContainerPath = reader.SafeGetString("DistinguishedName", logExceptions: true);

                            string domain = reader.SafeGetString("Domain", logExceptions: true);
                            string username = reader.SafeGetString("Username", logExceptions: true);
                            string displayName = reader.SafeGetString("DisplayName", logExceptions: true);
                            // The display name is preferred; with a blank display name, domain
                            // 'CORP' and username 'jdoe' give 'CORP/jdoe'.
                            if (string.IsNullOrWhiteSpace(displayName))
                            {
                                newNotification.SubscribedUser = domain + @"/" + username;
                            }
                            else
                            {
                                newNotification.SubscribedUser = displayName;
                            }

                            notificationList.Add(newNotification);
                        }

                        return notificationList;
                    }
                }
            }
        }

        /// <summary>
        /// Creates or updates the subscription for one user and container; None deletes it instead,
        /// and the result is whether any row was changed.
        /// </summary>
        public static bool AddNotification(long userId, long containerId, NotificationSettings settings, int maxFrequencyMins, string additionalRecipients = null)
        {
            // Delegates to RemoveNotification, so the result then reports whether a row was
            // deleted.
            if (settings == NotificationSettings.None)
            {
                return Notifications.RemoveNotification(userId, containerId);
            }

            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // On a repeat of the same user and container, only Settings, MaxFrequency and
                    // AdditionalRecipients are replaced, so an existing LastNotified is kept; a
                    // new row starts with LastNotified NULL.
                    command.CommandText = "INSERT INTO Notifications " +
                        "(UserID, ContainerID, Settings, MaxFrequency, AdditionalRecipients) " +
                        "VALUES " +
                        "($userid, $containerid, $settings, $maxfreq, $addrecip) " +
                        "ON CONFLICT (UserID, ContainerID) " +
                        "DO UPDATE SET Settings = excluded.Settings, MaxFrequency = excluded.MaxFrequency, AdditionalRecipients = excluded.AdditionalRecipients";

                    // Minutes are turned into ticks for storage, for example 30 becomes
                    // 18,000,000,000; the value is not clamped here.
                    TimeSpan maxFreq = new TimeSpan(0, maxFrequencyMins, 0);

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$containerid", containerId);
                    // Stored as the enum's integer value, so combined flags such as OnRead plus
                    // OnReset are stored as 3.
                    command.Parameters.AddWithValue("$settings", (short)settings);
                    command.Parameters.AddWithValue("$maxfreq", maxFreq.Ticks);
                    command.Parameters.AddWithValue("$addrecip", additionalRecipients);

                    // ExecuteNonQuery counts rows inserted or updated by the upsert.
                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Subscribes a user to a container and its descendants, limited to containers the user can
        /// read directly or through a group; None removes the user's subscriptions from the whole
        /// subtree instead.
        /// </summary>
        public static bool AddNotificationWithChildren(long userId, long containerId, NotificationSettings settings, int maxFrequencyMins, string additionalRecipients = null)
        {
            // The removal path has no permission filter and deletes across the entire subtree.
            if (settings == NotificationSettings.None)
            {
                return Notifications.RemoveNotificationsWithChildren(userId, containerId);
            }

            bool success = false;

            // The direct-grant and group-grant passes each walk the tree on their own and each
            // open their own connection.
            success =
                addNotificationWithChildrenForExplicitUser(userId, containerId, settings, maxFrequencyMins, additionalRecipients);

            // The implicit call comes first in the OR so it always runs; the result is true when
            // either pass touched a row, and a container reached by both is simply upserted twice
            // with the same values.
            success =
                addNotificationWithChildrenForImplicitUser(userId, containerId, settings, maxFrequencyMins, additionalRecipients)
                || success;

            return success;
        }

        /// <summary>
        /// Subscribes the user to the root container and every descendant with no permission check;
        /// the result is whether any row was inserted or updated.
        /// </summary>
        public static bool AddNotificationWithChildrenForAdmin(long userId, long containerId, NotificationSettings settings, int maxFrequencyMins, string additionalRecipients = null)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                // The recursion starts at the root and follows ParentID links downward, skipping
                // any container whose UpdateSetID is set together with all of its subtree; 'WHERE
                // true' is there because SQLite needs a WHERE clause in an INSERT ... SELECT
                // before ON CONFLICT to parse the upsert.
                string query = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) AS (
                        SELECT DISTINCT
                            root.ContainerID,
                            root.ParentID,
                            0 AS Level
                        FROM ADContainer root
                        WHERE root.ContainerID = $rootid
                            AND root.UpdateSetID IS NULL
                        UNION ALL
                        SELECT DISTINCT
                            c.ContainerID,
                            c.ParentID,
                            cte.Level + 1 AS Level
                        FROM ADContainer c
                        INNER JOIN cte ON cte.ContainerID = c.ParentID
                        WHERE c.UpdateSetID IS NULL
                    )
                    INSERT INTO Notifications (UserID, ContainerID, Settings, MaxFrequency, AdditionalRecipients)
                    SELECT
                        $userid,
                        cte.ContainerID,
                        $settings,
                        $maxfreq,
                        $addrecip
                    FROM cte
                    WHERE true
                    ON CONFLICT(UserID, ContainerID) DO UPDATE SET Settings = excluded.Settings, MaxFrequency = excluded.MaxFrequency, AdditionalRecipients = excluded.AdditionalRecipients
                    ";

                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = query;

                    // Same minutes-to-ticks conversion as AddNotification.
                    TimeSpan maxFreq = new TimeSpan(0, maxFrequencyMins, 0);

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$rootid", containerId);
                    command.Parameters.AddWithValue("$settings", (short)settings);
                    command.Parameters.AddWithValue("$maxfreq", maxFreq.Ticks);
                    command.Parameters.AddWithValue("$addrecip", additionalRecipients);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Upserts subscriptions down the tree only through containers where the user's own
        /// UserContainer row grants read.
        /// </summary>
        private static bool addNotificationWithChildrenForExplicitUser(long userId, long containerId, NotificationSettings settings, int maxFrequencyMins, string additionalRecipients = null)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                // Read is checked at every level, so the walk stops at the first container without
                // a direct grant: with root A readable, child B not, and grandchild C readable,
                // only A is subscribed.
                string query = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) AS (
                        SELECT DISTINCT
                            root.ContainerID,
                            root.ParentID,
                            0 AS Level
                        FROM ADContainer root
                        INNER JOIN UserContainer AS duc ON
                            duc.ContainerID = root.ContainerID
                            AND duc.UserID = $userid
                        WHERE root.ContainerID = $rootid
                            AND root.UpdateSetID IS NULL
                            AND (duc.UserPermissions & $permread) > 0
                        UNION ALL
                        SELECT DISTINCT
                            c.ContainerID,
                            c.ParentID,
                            cte.Level + 1 AS Level
                        FROM ADContainer c
                        INNER JOIN UserContainer AS sduc ON
                            sduc.ContainerID = c.ContainerID
                            AND sduc.UserID = $userid
                        INNER JOIN cte ON cte.ContainerID = c.ParentID
                        WHERE c.UpdateSetID IS NULL
                            AND (sduc.UserPermissions & $permread) > 0
                    )
                    INSERT INTO Notifications (UserID, ContainerID, Settings, MaxFrequency, AdditionalRecipients)
                    SELECT
                        $userid,
                        cte.ContainerID,
                        $settings,
                        $maxfreq,
                        $addrecip
                    FROM cte
                    WHERE true
                    ON CONFLICT(UserID, ContainerID) DO UPDATE SET Settings = excluded.Settings, MaxFrequency = excluded.MaxFrequency, AdditionalRecipients = excluded.AdditionalRecipients
                    ";

                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = query;

                    TimeSpan maxFreq = new TimeSpan(0, maxFrequencyMins, 0);

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$rootid", containerId);
                    command.Parameters.AddWithValue("$settings", (short)settings);
                    // Any bit shared with ContainerPermission.Read in the stored permissions
                    // counts as read access.
                    command.Parameters.AddWithValue("$permread", (long)ContainerPermission.Read);
                    command.Parameters.AddWithValue("$maxfreq", maxFreq.Ticks);
                    command.Parameters.AddWithValue("$addrecip", additionalRecipients);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Upserts subscriptions down the tree through containers where any group the user belongs
        /// to holds a read grant.
        /// </summary>
        private static bool addNotificationWithChildrenForImplicitUser(long userId, long containerId, NotificationSettings settings, int maxFrequencyMins, string additionalRecipients = null)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                // Permissions come from UserContainer rows whose UserID is a group of the user;
                // each level may be granted by a different group, and DISTINCT collapses the
                // duplicate rows produced when several groups grant the same container.
                string query = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) AS (
                        SELECT DISTINCT
                            root.ContainerID,
                            root.ParentID,
                            0 AS Level
                        FROM ADContainer root
                        INNER JOIN UserGroup ON UserGroup.UserID = $userid
                        INNER JOIN UserContainer AS iduc ON
                            iduc.ContainerID = root.ContainerID
                            AND iduc.UserID = UserGroup.GroupID
                        WHERE root.ContainerID = $rootid
                            AND root.UpdateSetID IS NULL
                            AND (iduc.UserPermissions & $permread) > 0
                        UNION ALL
                        SELECT DISTINCT
                            c.ContainerID,
                            c.ParentID,
                            cte.Level + 1 AS Level
                        FROM ADContainer c
                        INNER JOIN UserGroup AS sug ON sug.UserID = $userid
                        INNER JOIN UserContainer AS siduc ON
                            siduc.ContainerID = c.ContainerID
                            AND siduc.UserID = sug.GroupID
                        INNER JOIN cte ON cte.containerid = c.parentid
                        WHERE c.UpdateSetID IS NULL
                            AND (siduc.UserPermissions & $permread) > 0
                    )
                    INSERT INTO Notifications (UserID, ContainerID, Settings, MaxFrequency, AdditionalRecipients)
                    SELECT
                        $userid,
                        cte.ContainerID,
                        $settings,
                        $maxfreq,
                        $addrecip
                    FROM cte
                    WHERE true
                    ON CONFLICT (UserID, ContainerID) DO UPDATE SET Settings = excluded.Settings, MaxFrequency = excluded.MaxFrequency, AdditionalRecipients = excluded.AdditionalRecipients
                    ";

                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = query;

                    TimeSpan maxFreq = new TimeSpan(0, maxFrequencyMins, 0);

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$rootid", containerId);
                    command.Parameters.AddWithValue("$settings", (short)settings);
                    command.Parameters.AddWithValue("$permread", (long)ContainerPermission.Read);
                    command.Parameters.AddWithValue("$maxfreq", maxFreq.Ticks);
                    command.Parameters.AddWithValue("$addrecip", additionalRecipients);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Deletes the subscription for one user and container and reports whether a row existed to
        /// delete.
        /// </summary>
        public static bool RemoveNotification(long userId, long containerId)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "DELETE FROM " +
                        "Notifications " +
                        "WHERE UserID = $userid " +
                        "AND ContainerID = $containerid";

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$containerid", containerId);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Removes an address from the additional recipients of every subscription that lists it,
        /// in all containers when containerId is 0; the subscriptions themselves are kept.
        /// </summary>
        public static bool RemoveNotification(string emailAddress, long containerId)
        {
            /*
             * This just resets the additional recipient field
             */
            var notifications = LoadForAdditionalRecipient(emailAddress, containerId);
            // Returns false when the address is blank or listed nowhere, before any connection is
            // opened.
            if (notifications == null || notifications.Count == 0)
            {
                return false;
            }

            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                // All updates run in one transaction so the address is either removed from every
                // matched row or, after an exception, from none.
                using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        bool matchSuccess = false;
                        foreach (var subscriberAction in notifications)
                        {
                            using (var command = new SQLiteCommand(string.Empty, connection, transaction))
                            {
                                command.CommandText = "UPDATE " +
                                    "Notifications " +
                                    "SET AdditionalRecipients = $newAddRecip " +
                                    "WHERE NotificationID = $nid";

                                // The text used is the one read by LoadForAdditionalRecipient,
                                // which runs outside this transaction.
                                string modifiedList = subscriberAction.AdditionalRecipients;
                                if (string.IsNullOrWhiteSpace(modifiedList))
                                {
                                    continue;
                                }

                                // Removes every case-sensitive whole-word occurrence of the
                                // address, using the same boundary rule as
                                // LoadForAdditionalRecipient.
                                modifiedList = Regex.Replace(modifiedList, @"\b" + Regex.Escape(emailAddress) + @"\b", string.Empty);
                                modifiedList = modifiedList.Replace(";;", ";");

                                // A list left blank is stored as NULL.
                                if (string.IsNullOrWhiteSpace(modifiedList))
                                {
                                    modifiedList = null;
                                }

                                command.Parameters.AddWithValue("$nid", subscriberAction.NotificationID);
                                command.Parameters.AddWithValue("$newAddRecip", modifiedList);

                                // The result is true when at least one row was updated.
                                if (command.ExecuteNonQuery() > 0)
                                {
                                    matchSuccess = true;
                                }
                            }
                        }

                        transaction.Commit();
                        return matchSuccess;
                    }
                    catch (Exception e)
                    {
                        // Any failure is logged and rolled back, and the method reports false
                        // rather than throwing.
                        Log.WriteException("Exception removing additional email address subscriptions.", e);
                        transaction.Rollback();
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the user's subscriptions on the root container and all descendants, following
        /// the same recursive walk as the admin insert with no permission filter.
        /// </summary>
        public static bool RemoveNotificationsWithChildren(long userId, long containerId)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                // When the root itself has an UpdateSetID set, the walk is empty and nothing is
                // deleted.
                string query = @"WITH RECURSIVE cte(ContainerID, ParentID, Level) AS (
                        SELECT DISTINCT
                            root.ContainerID,
                            root.ParentID,
                            0 AS Level
                        FROM ADContainer root
                        WHERE root.ContainerID = $rootid
                            AND root.UpdateSetID IS NULL
                        UNION ALL
                        SELECT DISTINCT
                            c.ContainerID,
                            c.ParentID,
                            cte.Level + 1 AS Level
                        FROM ADContainer c
                        INNER JOIN cte ON cte.ContainerID = c.ParentID
                        WHERE c.UpdateSetID IS NULL
                    )
                    DELETE FROM Notifications WHERE UserID = $userid AND ContainerID IN (SELECT ContainerID FROM cte)";

                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = query;

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$rootid", containerId);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Stamps the subscription for one user and container with the current UTC time in ticks,
        /// which resets both LoadPending's throttle and its cut-off for newer actions.
        /// </summary>
        public static bool UpdateLastNotification(long userId, long containerId)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "UPDATE " +
                        "Notifications " +
                        "SET LastNotified = $lastNotified " +
                        "WHERE UserID = $userid " +
                        "AND ContainerID = $containerid";

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$containerid", containerId);
                    // UTC ticks match the $ticksNow value LoadPending compares against.
                    command.Parameters.AddWithValue("$lastNotified", DateTime.UtcNow.Ticks);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Stamps several of one user's subscriptions at once; a null or empty list returns false
        /// without opening a connection.
        /// </summary>
        public static bool UpdateLastNotification(long userId, long[] containerIdList)
        {
            if (containerIdList == null || containerIdList.Length == 0)
            {
                return false;
            }

            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // The IDs are written into the SQL as a comma-joined list, so { 4, 9 } gives
                    // 'ContainerID IN (4,9)'; only the user ID and timestamp are bound parameters.
                    command.CommandText = "UPDATE " +
                        "Notifications " +
                        "SET LastNotified = $lastNotified " +
                        "WHERE UserID = $userid " +
                        "AND ContainerID IN (" +
                        string.Join(",", containerIdList) +
                        ")";

                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$lastNotified", DateTime.UtcNow.Ticks);

                    if (command.ExecuteNonQuery() > 0)
                        return true;
                    else
                        return false;
                }
            }
        }

        /// <summary>
        /// Returns up to maxResults action rows that subscribers have not yet been told about,
        /// sorted by subscriber, container name and newest action first.
        /// </summary>
        public static IReadOnlyList<ContainerNotifications> LoadPending(int maxResults = 100)
        {
            using (var connection = DatabaseSettings.GetConnection(readOnly: false))
            {
                using (var command = new SQLiteCommand(connection))
                {
                    // Each subscription is joined with actions on its own container whose type
                    // matches a bit set in Settings and whose timestamp is later than
                    // LastNotified, or any action when LastNotified is NULL.
                    command.CommandText = "SELECT DISTINCT " +
                        "Notifications.NotificationID, " +
                        "Notifications.UserID, " +
                        "notuser.Email, " +
                        "Notifications.ContainerID, " +
                        "Notifications.AdditionalRecipients, " +
                        "ADContainer.Name, " +
                        "ADContainer.DistinguishedName, " +
                        "NotificationAction.ActionType, " +
                        "NotificationAction.UserID, " +
                        "NotificationAction.Hostname, " +
                        "NotificationAction.Timestamp, " +
                        "actuser.Domain, " +
                        "actuser.Username " +
                        "FROM Notifications " +
                        "JOIN User AS notuser ON notuser.UserID = Notifications.UserID " +
                        "JOIN ADContainer ON ADContainer.ContainerID = Notifications.ContainerID " +
                        "JOIN NotificationAction ON " +
                        "( " +
                        "( NotificationAction.ActionType = $actread " +
                        "AND (Notifications.Settings & $notread) = $notread " +
                        ") " +
                        "OR " +
                        "( NotificationAction.ActionType = $actreset " +
                        "AND (Notifications.Settings & $notreset) = $notreset " +
                        ") " +
                        ") " +
                        "AND NotificationAction.ContainerID = Notifications.ContainerID " +
                        "AND ( " +
                        "Notifications.LastNotified IS NULL " +
                        "OR " +
                        "NotificationAction.Timestamp > Notifications.LastNotified " +
                        ") " +
                        "JOIN User AS actuser ON actuser.UserID = NotificationAction.UserID " +
                        "WHERE Notifications.LastNotified IS NULL OR Notifications.LastNotified + Notifications.MaxFrequency < $ticksNow " +
                        "ORDER BY notuser.UserID, ADContainer.Name, NotificationAction.Timestamp DESC, actuser.Username " +
                        "LIMIT 0, $maxresults";

                    // The WHERE clause throttles per subscription: with LastNotified at T and
                    // MaxFrequency of 30 minutes stored as 18,000,000,000 ticks, rows appear only
                    // once now exceeds T plus those ticks.
                    command.Parameters.AddWithValue("$ticksNow", DateTime.UtcNow.Ticks);
                    command.Parameters.AddWithValue("$actread", (short)NotificationAction.ActionType.Read);
                    command.Parameters.AddWithValue("$actreset", (short)NotificationAction.ActionType.Reset);
                    command.Parameters.AddWithValue("$notread", (short)NotificationSettings.OnRead);
                    command.Parameters.AddWithValue("$notreset", (short)NotificationSettings.OnReset);
                    // The LIMIT counts action rows rather than subscriptions, so one subscriber's
                    // actions may be split across calls, with the newest ones returned first.
                    command.Parameters.AddWithValue("$maxresults", maxResults);

                    using (var reader = command.ExecuteReader())
                    {
                        List<ContainerNotifications> notificationList = new List<ContainerNotifications>();

                        while (reader.Read())
                        {
                            // Columns are read by position, so this list must follow the SELECT
                            // order.
                            ContainerNotifications newNotification = new ContainerNotifications
                            {
                                NotificationID = DatabaseHelpers.SafeGetInt64(reader, 0),
                                NotificationUserID = DatabaseHelpers.SafeGetInt64(reader, 1),
                                Email = DatabaseHelpers.SafeGetString(reader, 2),
                                ContainerID = DatabaseHelpers.SafeGetInt64(reader, 3),
                                AdditionalRecipients = DatabaseHelpers.SafeGetString(reader, 4),
                                ContainerName = DatabaseHelpers.SafeGetString(reader, 5),
                                ContainerDN = DatabaseHelpers.SafeGetString(reader, 6),
                                Type = (NotificationAction.ActionType)DatabaseHelpers.SafeGetInt64(reader, 7),
                                ActionUser = DatabaseHelpers.SafeGetInt64(reader, 8),
                                Hostname = DatabaseHelpers.SafeGetString(reader, 9),
                                ActionTime = new DateTime(DatabaseHelpers.SafeGetInt64(reader, 10)),
                                ActionUserDomain = DatabaseHelpers.SafeGetString(reader, 11),
                                ActionUsername = DatabaseHelpers.SafeGetString(reader, 12),
                            };
                            notificationList.Add(newNotification);
                        }

                        // With no rows, a new empty list is returned, which gives the same result
                        // as returning the list that was built.
                        if (notificationList.Count == 0)
                        {
                            return new List<ContainerNotifications>();
                        }

                        return notificationList;
                    }
                }
            }
        }
    }
}
