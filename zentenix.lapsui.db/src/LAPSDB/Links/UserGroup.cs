/*
 * Manages the UserGroup link table, which records which User rows belong to which group; groups
 * are themselves User rows, since GroupID also references User(UserID). CreateTable and
 * UpdateTable set up the schema. Each static method opens its own connection from
 * DatabaseSettings, runs one parameterised statement and disposes both. Link can be repeated
 * safely, the Unlink methods report whether any row was removed, and DeleteUnlinkedGroupUsers
 * clears out users added through a group once they have no link left.
 */
using System.Data.SQLite;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.LAPSDB.Links
{
    [DatabaseAttr(2, 2)]
    public class UserGroup : IDatabaseTable
    {
        public long UserID;
        public long GroupID;

        public void CreateTable(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                // The UNIQUE pair is what lets Link ignore duplicates, both foreign keys are
                // declared ON DELETE CASCADE on User, and the two indexes serve the lookups by
                // UserID or GroupID alone that the Unlink methods run.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS UserGroup (" +
                                  "UserGroupID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                                  "UserID INTEGER NOT NULL, " +
                                  "GroupID INTEGER NOT NULL, " +
                                  "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
                                  "FOREIGN KEY (GroupID) REFERENCES User (UserID) ON DELETE CASCADE, " +
                                  "UNIQUE(UserID, GroupID) " +
                                  "); " +
                                  "CREATE INDEX idx_usergroup_userid ON UserGroup(UserID); " +
                                  "CREATE INDEX idx_usergroup_groupid ON UserGroup(GroupID); ";
                cmd.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Only databases below version 2 get the indexes here; the plain CREATE INDEX, without
            // IF NOT EXISTS, would fail on a table that already has them.
            if (currentVersion < 2)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "CREATE INDEX idx_usergroup_userid ON UserGroup(UserID); " +
                                      "CREATE INDEX idx_usergroup_groupid ON UserGroup(GroupID); ";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static void Link(long userId, long groupId)
        {
            using (var conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // ON CONFLICT relies on the UNIQUE(UserID, GroupID) constraint: linking an
                    // existing pair again changes nothing and raises no error.
                    cmd.CommandText =
                        "INSERT INTO UserGroup (UserID, GroupID) VALUES ($userid, $groupid) ON CONFLICT (UserID, GroupID) DO NOTHING";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$groupid", groupId);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        public static bool Unlink(long userId, long groupId)
        {
            using (var conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "DELETE FROM UserGroup WHERE UserID = $userid AND GroupID = $groupid";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$groupid", groupId);

                    // True when at least one row matched; with the UNIQUE pair at most one can.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public static bool UnlinkUser(long userId)
        {
            using (var conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "DELETE FROM UserGroup WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);

                    // True if the user had any group link at all, false if none.
                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        public static bool UnlinkEveryoneFromGroup(long groupId)
        {
            using (var conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "DELETE FROM UserGroup WHERE GroupID = $groupid";
                    cmd.Parameters.AddWithValue("$groupid", groupId);

                    if (cmd.ExecuteNonQuery() > 0)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// Deletes User rows whose Settings bitmask has AddedFromGroup set and IsGroup clear, and
        /// for which the join finds no UserGroup row, then returns how many User rows were deleted.
        /// </summary>
        public static int DeleteUnlinkedGroupUsers()
        {
            using (var conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText =
                        "DELETE FROM User WHERE User.UserID IN " +
                        "( " +
                        "SELECT delitems.UserID FROM User AS delitems LEFT JOIN UserGroup ON UserGroup.UserID = User.UserID WHERE (User.Settings & $isGroup) <> $isGroup AND (User.Settings & $addedFromGroup) = $addedFromGroup AND UserGroup.UserGroupID IS NULL " +
                        ")";

                    // The flags are bound as parameters so each masked comparison tests them:
                    // (Settings & flag) = flag holds only when every bit of that flag is set in
                    // Settings.
                    cmd.Parameters.AddWithValue("$isGroup", ActiveDirectory.User.UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$addedFromGroup", ActiveDirectory.User.UserSetting.AddedFromGroup);
                    return cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
