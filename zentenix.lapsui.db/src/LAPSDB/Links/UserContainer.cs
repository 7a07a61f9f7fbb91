/*
 * Stores and queries links between users and directory containers, each link carrying a
 * ContainerPermission bit set; the permission queries join UserGroup on GroupID =
 * UserContainer.UserID, so a row's UserID can also be a group whose members inherit it. Instance
 * members load, upsert and delete single rows, and static members link or unlink by container GUID
 * and read permissions. The permission reads OR together a user's direct rows and its groups'
 * rows. UpdatePermissions runs a bulk change in one transaction: it builds an update set of target
 * containers, writes rows tagged with that set's ID, strips conflicting flags, deletes untouched
 * rows, then clears the tags and the set. The UpdateSetID column is the shared state that lets the
 * later steps tell rows written in this run from older ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SQLite;
using zentenix.lapsui.db.common;
using zentenix.log;
using zentenix.lapsui.db.common.SQLRepo;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.DatabaseConfig;

namespace zentenix.lapsui.db.LAPSDB.Links
{
    [DatabaseAttr(3, 2)]
    public class UserContainer : IDatabaseTable
    {
        /// <summary>
        /// Row key, filled by LoadByID or by RefreshID after Insert; Delete uses it, so it must be
        /// set first.
        /// </summary>
        public long UserContainerID;
        public long ContainerID;
        /// <summary>
        /// Holds a user ID or a group ID; the permission queries treat it as either by joining
        /// UserGroup.GroupID to it.
        /// </summary>
        public long UserID;
        /// <summary>
        /// Stored as an INTEGER bit set; the queries mask it with single-bit values and OR rows
        /// together.
        /// </summary>
        public ContainerPermission UserPermissions;

        public void CreateTable(SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(connection))
            {
                // The UNIQUE (ContainerID, UserID) constraint is what the ON CONFLICT clauses in
                // Insert, LinkByGUID and the update-set helpers target, so removing it breaks
                // every upsert here. ON DELETE CASCADE drops links when their container or user
                // row is deleted, provided SQLite foreign-key enforcement is on for the
                // connection.
                command.CommandText = "CREATE TABLE IF NOT EXISTS UserContainer (UserContainerID INTEGER PRIMARY KEY AUTOINCREMENT, ContainerID INTEGER NOT NULL, UserID INTEGER NOT NULL, UserPermissions INTEGER NOT NULL, UpdateSetID INTEGER NULL, FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE,UNIQUE (ContainerID, UserID) ); " +
                        "CREATE INDEX idx_usercontainer_containerid ON UserContainer(ContainerID); " +
                        "CREATE INDEX idx_usercontainer_userid ON UserContainer(UserID); ";

                command.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // Steps are cumulative: a table at version 1 runs both blocks in order, one at version
            // 2 runs only the index step.
            if (currentVersion < 2)
            {
                Log.Write("Updating UserContainer table to version 2.", LogCat.DETAIL);
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "ALTER TABLE UserContainer ADD UpdateSetID INTEGER NULL;";
                    command.ExecuteNonQuery();
                }
            }
            if (currentVersion < 3)
            {
                using (var command = new SQLiteCommand(connection))
                {
                    command.CommandText = "CREATE INDEX idx_usercontainer_containerid ON UserContainer(ContainerID); " +
                        "CREATE INDEX idx_usercontainer_userid ON UserContainer(UserID); ";
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds an identifier from the numeric flag value, padded to four digits: a permission of
        /// 2 gives "uc-up-0002", and a combination of 2 and 4 gives "uc-up-0006". None and
        /// Administrator have no identifier and yield null.
        /// </summary>
        public static string PermissionUniqueID(ContainerPermission permission)
        {
            if (permission == ContainerPermission.None || permission == ContainerPermission.Administrator)
            {
                return null;
            }

            return String.Format("uc-up-{0:D4}", (int)permission);
        }

        /// <summary>
        /// Fills this instance from the row with the given UserContainerID and returns true. When
        /// no row matches it returns false and leaves the fields unchanged.
        /// </summary>
        public bool LoadByID(long rowId)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT UserContainerID, ContainerID, UserID, UserPermissions FROM UserContainer WHERE UserContainerID = $containerid";
                    command.Parameters.AddWithValue("$containerid", rowId);

                    using (SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                    {
                        if (reader.Read())
                        {
                            UserContainerID = DatabaseHelpers.SafeGetInt64(reader, 0);
                            ContainerID = DatabaseHelpers.SafeGetInt64(reader, 1);
                            UserID = DatabaseHelpers.SafeGetInt64(reader, 2);
                            UserPermissions = (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 3);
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
        /// Looks the row up by its unique (ContainerID, UserID) pair rather than using the last
        /// insert ID, so it also finds a row that Insert updated instead of inserting. Returns true
        /// only when the ID found is positive.
        /// </summary>
        private bool RefreshID()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = "SELECT UserContainerID FROM UserContainer WHERE ContainerID = $containerid AND UserID = $userid";
                    command.Parameters.AddWithValue("$containerid", this.ContainerID);
                    command.Parameters.AddWithValue("$userid", this.UserID);

                    this.UserContainerID = command.ExecuteInt64();
                    return this.UserContainerID > 0;
                }
            }
        }

        public bool Insert()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // Upsert: a new pair inserts a row, and an existing pair only has its
                    // permissions overwritten, leaving UpdateSetID as it was.
                    command.CommandText = "INSERT INTO UserContainer (ContainerID, UserID, UserPermissions) " +
                        "VALUES ($containerid, $userid, $perm) " +
                        "ON CONFLICT (ContainerID, UserID) DO UPDATE SET UserPermissions = excluded.UserPermissions";
                    command.Parameters.AddWithValue("$containerid", this.ContainerID);
                    command.Parameters.AddWithValue("$userid", this.UserID);
                    command.Parameters.AddWithValue("$perm", (long)this.UserPermissions);

                    // The ID is re-read only after the statement reports a changed row; otherwise
                    // Insert returns false and UserContainerID keeps its old value.
                    if (command.ExecuteNonQuery() > 0)
                    {
                        return RefreshID();
                    }
                }
            }
            return false;
        }

        public bool Delete()
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // Deletes by row key alone, so an instance that was never loaded or inserted
                    // (ID 0) deletes nothing and returns false.
                    command.CommandText = "DELETE FROM UserContainer WHERE UserContainerID = $ucid";
                    command.Parameters.AddWithValue("$ucid", this.UserContainerID);

                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        public static bool UnlinkByGuid(long userId, string containerGuid)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // Resolves the GUID through ADContainer inside the subquery, so this needs
                    // only one statement. Every link between this user ID and a container with
                    // that GUID is removed. Returns false when nothing matched.
                    command.CommandText = "DELETE FROM UserContainer WHERE UserContainerID IN (" +
                        " SELECT delitems.UserContainerID FROM UserContainer AS delitems JOIN ADContainer ON ADContainer.ContainerID = delitems.ContainerID" +
                        " WHERE delitems.UserID = $userid AND ADContainer.GUID = $guid )";
                    command.Parameters.AddWithValue("$userid", userId);
                    command.Parameters.AddWithValue("$guid", containerGuid);

                    return command.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>
        /// Checks that the container exists before writing and logs an error if not. A zero
        /// permission is treated as a request to remove the link, so no row ever holds an empty
        /// permission set through this path.
        /// </summary>
        public static bool LinkByGUID(long userId, string containerGuid, ContainerPermission userPermissions)
        {
            ADContainer container = new ADContainer();
            if (!container.LoadByGUID(containerGuid, false, false))
            {
                Log.Write("Container not found with GUID {0}", LogCat.ERROR, containerGuid);
                return false;
            }

            if (userPermissions == 0)
            {
                return UnlinkByGuid(userId, containerGuid);
            }

            // Goes through Insert, which opens its own connection, so this write is not part of
            // any caller's transaction.
            UserContainer uc = new UserContainer();
            uc.UserID = userId;
            uc.ContainerID = container.ContainerID;
            uc.UserPermissions = userPermissions;
            return uc.Insert();
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so its write commits or rolls back with
        /// theirs. The container ID comes from an INSERT ... SELECT on the GUID: an unknown GUID
        /// selects no rows and the method returns false without logging. Unlike the other overload,
        /// a permission of zero is stored as given rather than removing the link.
        /// </summary>
        public static bool LinkByGUID(long userId, string containerGuid, ContainerPermission userPermissions, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "INSERT INTO UserContainer (ContainerID, UserID, UserPermissions) SELECT ContainerID, $userid, $perm FROM ADContainer WHERE ADContainer.GUID = $guid " +
                    "ON CONFLICT (ContainerID, UserID) DO UPDATE SET UserPermissions = excluded.UserPermissions";
                command.Parameters.AddWithValue("$guid", containerGuid);
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$perm", (long)userPermissions);

                if (command.ExecuteNonQuery() > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Grants read when the merged permissions share any bit with the mask 3493. A container
        /// that is missing, or whose State has bit 2 or bit 4 set, yields None and so returns
        /// false.
        /// </summary>
        public static bool UserCanReadContainer(long userId, string containerGuid)
        {
            ContainerPermission reqPerm = GetUserPermissionsByContainerGuid(userId, containerGuid);
            return (((long)reqPerm & 3493L) > 0);
        }

        /// <summary>
        /// Same check as the GUID overload, keyed by container ID instead.
        /// </summary>
        public static bool UserCanReadContainer(long userId, long containerId)
        {
            ContainerPermission reqPerm = GetUserPermissionsByContainer(userId, containerId);
            return (((long)reqPerm & 3493L) > 0);
        }

        /// <summary>
        /// Counts links held by the user directly or by any group the user is a member of, where at
        /// least one of the four single-bit flags is set. Each test compares the masked value to
        /// the flag itself, which for a single bit means that bit is set. Any error is logged and
        /// reported as false.
        /// </summary>
        public static bool AuthorisationMenuVisible(long userId)
        {
            try
            {
                using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // The LEFT JOIN keeps direct rows that have no UserGroup match; the OR
                        // then lets a row through if its UserID is the user or a group the user is
                        // in.
                        command.CommandText = "SELECT COUNT(UserContainerID) FROM UserContainer LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID WHERE ( UserContainer.UserID = $userId OR UserGroup.UserID = $userId ) " +
                            "AND ((UserContainer.UserPermissions & $permReqReadAuth) = $permReqReadAuth " +
                            "OR (UserContainer.UserPermissions & $permReqResetAuth) = $permReqResetAuth " +
                            "OR (UserContainer.UserPermissions & $permAuthRead) = $permAuthRead " +
                            "OR (UserContainer.UserPermissions & $permAuthReset) = $permAuthReset ) ";
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$permReqReadAuth", 4);
                        command.Parameters.AddWithValue("$permReqResetAuth", 8);
                        command.Parameters.AddWithValue("$permAuthRead", 16);
                        command.Parameters.AddWithValue("$permAuthReset", 512);

                        using (SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult))
                        {
                            if (reader.Read())
                            {
                                return DatabaseHelpers.SafeGetInt64(reader, 0) > 0;
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in AuthorisationMenuVisible({0})", ex, userId);
                return false;
            }
        }
        /// <summary>
        /// Returns the union of every matching row's permissions: a direct row with 1 and a group
        /// row with 4 give 5. Containers whose State has bit 2 or bit 4 set are excluded, and an
        /// error is logged and returned as None, so callers cannot tell a failure from having no
        /// access.
        /// </summary>
        public static ContainerPermission GetUserPermissionsByContainerGuid(long userId, string containerGuid)
        {
            try
            {
                using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "SELECT UserPermissions FROM UserContainer JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID WHERE ADContainer.GUID = $cguid AND ( UserContainer.UserID = $userId OR UserGroup.UserID = $userId ) " +
                                "AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (ADContainer.State & $stateDisabled) <> $stateDisabled " +
                                "ORDER BY CASE WHEN UserContainer.UserID = $userId THEN 0 ELSE 1 END";
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$cguid", containerGuid);
                        command.Parameters.AddWithValue("$stateDeleted", 2);
                        command.Parameters.AddWithValue("$stateDisabled", 4);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            ContainerPermission overall = ContainerPermission.None;
                            while (reader.Read())
                            {
                                overall |= (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 0);
                            }
                            return overall;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserPermissionsByContainerGuid({0}, {1})", ex, userId, containerGuid);
                return ContainerPermission.None;
            }
        }

        /// <summary>
        /// Lists direct links only (there is no UserGroup join), one entry per row, with each
        /// container's own permissions unmerged. Containers whose State has bit 2 or bit 4 set are
        /// left out. An error yields an empty list.
        /// </summary>
        public static IReadOnlyList<ADContainer.ADContainerWithPermission> GetUserPermissions(long userId)
        {
            try
            {
                using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "SELECT ADContainer.ContainerID, ADContainer.Name, ADContainer.DistinguishedName, ADContainer.ContainerType, UserContainer.UserPermissions FROM UserContainer JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID WHERE UserContainer.UserID = $userId " +
                                "AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (ADContainer.State & $stateDisabled) <> $stateDisabled " +
                                "ORDER BY CASE WHEN UserContainer.UserID = $userId THEN 0 ELSE 1 END";
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$stateDeleted", 2);
                        command.Parameters.AddWithValue("$stateDisabled", 4);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            List<ADContainer.ADContainerWithPermission> containerList = new List<ADContainer.ADContainerWithPermission>();
                            while (reader.Read())
                            {
                                ADContainer.ADContainerWithPermission result = new ADContainer.ADContainerWithPermission();
                                result.ContainerID = DatabaseHelpers.SafeGetInt64(reader, 0);
                                result.Name = DatabaseHelpers.SafeGetString(reader, 1);
                                result.DistinguishedName = DatabaseHelpers.SafeGetString(reader, 2);
                                result.ContainerType = (ADContainer.ContainerTypeValue)DatabaseHelpers.SafeGetInt64(reader, 3);
                                result.UserPermission = (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 4);
                                containerList.Add(result);
                            }
                            return containerList;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserPermissions({0})", ex, userId);
                return new List<ADContainer.ADContainerWithPermission>();
            }
        }

        /// <summary>
        /// Same merge as GetUserPermissionsByContainerGuid but filtered by container ID, so the
        /// GUID lookup is skipped.
        /// </summary>
        public static ContainerPermission GetUserPermissionsByContainer(long userId, long containerId)
        {
            try
            {
                using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        command.CommandText = "SELECT UserPermissions FROM UserContainer JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID WHERE ADContainer.ContainerID = $cid AND ( UserContainer.UserID = $userId OR UserGroup.UserID = $userId ) " +
                                "AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (ADContainer.State & $stateDisabled) <> $stateDisabled " +
                                "ORDER BY CASE WHEN UserContainer.UserID = $userId THEN 0 ELSE 1 END";
                        command.Parameters.AddWithValue("$cid", containerId);
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$stateDeleted", 2);
                        command.Parameters.AddWithValue("$stateDisabled", 4);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            ContainerPermission overall = ContainerPermission.None;
                            while (reader.Read())
                            {
                                overall |= (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 0);
                            }
                            return overall;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserPermissionsByContainerGuid({0}, {1})", ex, userId, containerId);
                return ContainerPermission.None;
            }
        }

        /// <summary>
        /// Fills all three outputs from the same joined rows. Permissions are ORed across every
        /// row, but containerId and name are overwritten on each row, so the last row read wins.
        /// Because direct rows sort first, that last row is a group row whenever one exists. With
        /// no rows, or after an error, the outputs stay None, 0 and null.
        /// </summary>
        public static void GetUserPermissionsAndIDByContainerGuid(long userId, string containerGuid, out ContainerPermission permissions, out long containerId, out string name)
        {
            permissions = ContainerPermission.None;
            containerId = 0;
            name = null;
            try
            {
                using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
                {
                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        // COALESCE prefers DisplayName and falls back to Name when DisplayName is
                        // NULL.
                        command.CommandText = "SELECT ADContainer.ContainerID, UserPermissions, COALESCE(DisplayName, Name) FROM UserContainer JOIN ADContainer ON ADContainer.ContainerID = UserContainer.ContainerID LEFT JOIN UserGroup ON UserGroup.GroupID = UserContainer.UserID WHERE ADContainer.GUID = $cguid AND ( UserContainer.UserID = $userId OR UserGroup.UserID = $userId ) " +
                                "AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (ADContainer.State & $stateDisabled) <> $stateDisabled " +
                                "ORDER BY CASE WHEN UserContainer.UserID = $userId THEN 0 ELSE 1 END";
                        command.Parameters.AddWithValue("$userId", userId);
                        command.Parameters.AddWithValue("$cguid", containerGuid);
                        command.Parameters.AddWithValue("$stateDeleted", 2);
                        command.Parameters.AddWithValue("$stateDisabled", 4);

                        using (SQLiteDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                containerId = (long)DatabaseHelpers.SafeGetInt64(reader, 0);
                                permissions |= (ContainerPermission)DatabaseHelpers.SafeGetInt64(reader, 1);
                                name = DatabaseHelpers.SafeGetString(reader, 2);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception in GetUserPermissionsByContainerGuid({0}, {1})", ex, userId, containerGuid);
                permissions = ContainerPermission.None;
                containerId = 0;
                name = null;
                return;
            }
        }

        /// <summary>
        /// Lists the users linked to a container using SQL loaded from a cached resource, filtered
        /// by the group, member, required-permission and e-mail flags passed in. Unlike the other
        /// readers it has no try/catch, so database errors reach the caller.
        /// </summary>
        public static IReadOnlyList<User.UserWithPermissions> GetUserPermissionsByContainer(string containerGuid, bool includeGroups, bool includeGroupMembers, ContainerPermission mustHavePermission = ContainerPermission.None, bool requireEmail = false)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    command.CommandText = SQLRepoCache.GetCachedResource("Containers.GetUserPermissionsByContainer.sql");
                    command.Parameters.AddWithValue("$cguid", containerGuid);
                    command.Parameters.AddWithValue("$includeGroups", includeGroups ? 1 : 0);
                    command.Parameters.AddWithValue("$includemembers", includeGroupMembers ? 1 : 0);
                    command.Parameters.AddWithValue("$isgroup", 1);
                    command.Parameters.AddWithValue("$addedfromgroup", 4);
                    command.Parameters.AddWithValue("$perm", (long)mustHavePermission);
                    command.Parameters.AddWithValue("$reqEmail", requireEmail ? 1 : 0);
                    command.Parameters.AddWithValue("$stateDeleted", 2);
                    command.Parameters.AddWithValue("$stateDisabled", 4);

                    using (SQLiteDataReader reader = command.ExecuteReader())
                    {
                        // Deduplicates by user ID: the first row read for a user is kept and any
                        // later rows for the same user are dropped, not merged, so the SQL's row
                        // order decides which permissions a user gets.
                        Dictionary<long, User.UserWithPermissions> uniqueResults = new Dictionary<long, User.UserWithPermissions>();
                        while (reader.Read())
                        {
                            // Columns 0, 6 and 9 are read with the plain typed getters instead of
                            // the SafeGet helpers.
                            User.UserWithPermissions entry = new User.UserWithPermissions()
                            {
                                UserID = reader.GetInt32(0),
                                Username = DatabaseHelpers.SafeGetString(reader, 1),
                                Domain = DatabaseHelpers.SafeGetString(reader, 2),
                                GUID = DatabaseHelpers.SafeGetString(reader, 3),
                                Email = DatabaseHelpers.SafeGetString(reader, 4),
                                DistinguishedName = DatabaseHelpers.SafeGetString(reader, 5),
                                Settings = (User.UserSetting)reader.GetInt64(6),
                                Created = DatabaseSettings.DBStringToDateTime(DatabaseHelpers.SafeGetString(reader, 7)),
                                LastLogin = DatabaseSettings.DBStringToDateTimeNull(DatabaseHelpers.SafeGetString(reader, 8)),
                                Permissions = (ContainerPermission)reader.GetInt64(9),
                            };
                            if (!uniqueResults.ContainsKey(entry.UserID))
                            {
                                uniqueResults.Add(entry.UserID, entry);
                            }
                        }
                        return uniqueResults.Values.ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Asks UpdateSet to record the target containers under a new set ID, including children
        /// when requested. When zero targets were recorded the ID is forced to 0, which
        /// UpdatePermissions treats as failure.
        /// </summary>
        private static long InitiateUpdateOperation(long entryPoint, bool includeChildren, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            long updateSetId;

            int targets = UpdateSet.CreateUpdateSet(entryPoint, includeChildren, connection, transaction, out updateSetId);
            if(targets == 0)
                updateSetId = 0;

            return updateSetId;
        }

        /// <summary>
        /// Deletes the set's rows first and then clears the UpdateSetID tag on every link written
        /// in this run. Anything that still needs the set, such as RemoveLegacyPermissions, must
        /// run before this.
        /// </summary>
        private static void FinishUpdateSet(long updateSetId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            UpdateSet.DeleteUpdateSet(updateSetId, connection, transaction);
            // apply update to user containers
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "UPDATE UserContainer SET UpdateSetID = NULL WHERE UpdateSetID = $updateSetId";
                command.Parameters.AddWithValue("$updateSetId", updateSetId);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Upserts one user's link on every container in the update set, overwriting existing
        /// permissions and tagging the row with the set ID. A containerId of 0 disables the include
        /// filter and an ignoreContainerId of 0 disables the exclusion. For example, (entryPoint,
        /// 0) touches only the root, and (0, entryPoint) touches every other container in the set.
        /// </summary>
        private static int AddOrReplacePermissions(long updateSetId, long containerId, long ignoreContainerId, long userId, ContainerPermission permissions, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "INSERT INTO UserContainer (ContainerID, UserID, UserPermissions, UpdateSetID) SELECT ContainerID, $userid, $permissions, $updateSetId FROM UpdateSet " +
                    "WHERE UpdateSetID = $updateSetId AND ( $containerId = 0 OR ContainerID = $containerId ) AND ( $ignoreContainerId = 0 OR ContainerID <> $ignoreContainerId ) " +
                    "ON CONFLICT (ContainerID, UserID) DO UPDATE SET UserPermissions = excluded.UserPermissions, UpdateSetID = excluded.UpdateSetID";
                command.Parameters.AddWithValue("$containerId", containerId);
                command.Parameters.AddWithValue("$ignoreContainerId", ignoreContainerId);
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$permissions", (long)permissions);
                command.Parameters.AddWithValue("$updateSetId", updateSetId);

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same targets as a full-set AddOrReplacePermissions, but existing rows keep their bits
        /// and gain the new ones. An existing 1 merged with 4 becomes 5, and a new row simply gets
        /// 4. Every touched row is tagged with the set ID.
        /// </summary>
        private static int AddOrUpdatePermissions(long updateSetId, long userId, ContainerPermission permissions, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "INSERT INTO UserContainer (ContainerID, UserID, UserPermissions, UpdateSetID) SELECT ContainerID, $userid, $permissions, $updateSetId FROM UpdateSet " +
                    "WHERE UpdateSetID = $updateSetId " +
                    "ON CONFLICT (ContainerID, UserID) DO UPDATE SET UserPermissions = UserPermissions | excluded.UserPermissions, UpdateSetID = excluded.UpdateSetID";
                command.Parameters.AddWithValue("$userid", userId);
                command.Parameters.AddWithValue("$permissions", (long)permissions);
                command.Parameters.AddWithValue("$updateSetId", updateSetId);

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Deletes every link on the set's containers that was not written in this run (its
        /// UpdateSetID is NULL). In a replace, this removes users who are absent from the new
        /// permission map, so it has to run before FinishUpdateSet clears the tags and the set.
        /// </summary>
        private static int RemoveLegacyPermissions(long updateSetId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "DELETE FROM UserContainer WHERE UserContainer.ContainerID IN ( SELECT UpdateSet.ContainerID FROM UpdateSet WHERE UpdateSet.UpdateSetID = $updateSetId ) " +
                            "AND UserContainer.UpdateSetID IS NULL";
                command.Parameters.AddWithValue("$updateSetId", updateSetId);

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Only rows tagged in this run are changed. When bit 1 is set, bit 4 is cleared, and when
        /// bit 2 is set, bit 8 is cleared. For example, 5 becomes 1, 10 becomes 2, and 15 becomes
        /// 11 after the first statement and 3 after the second. The returned count adds up both
        /// statements, so one row can be counted twice.
        /// </summary>
        private static int RemoveIncompatiblePermissions(long updateSetId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            int modified = 0;
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                 command.CommandText = "UPDATE UserContainer SET UserPermissions = UserPermissions & ~$readWithAuth WHERE UserContainer.UpdateSetID = $updateSetId AND (UserContainer.UserPermissions & $read) = $read ";
                command.Parameters.AddWithValue("$updateSetId", updateSetId);
                command.Parameters.AddWithValue("$read", 1);
                command.Parameters.AddWithValue("$readWithAuth", 4);

                modified += command.ExecuteNonQuery();
            }

            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "UPDATE UserContainer SET UserPermissions = UserPermissions & ~$expireWithAuth WHERE UserContainer.UpdateSetID = $updateSetId AND (UserContainer.UserPermissions & $expire) = $expire ";
                command.Parameters.AddWithValue("$updateSetId", updateSetId);
                command.Parameters.AddWithValue("$expire", 2);
                command.Parameters.AddWithValue("$expireWithAuth", 8);

                modified += command.ExecuteNonQuery();
            }

            return modified;
        }

        /// <summary>
        /// Limits legacy cleanup to the entry-point container itself. Untagged rows there belong to
        /// users not written in this run, for example users missing from the map or mapped to zero,
        /// and they are deleted.
        /// </summary>
        private static int RemoveContainerLegacyPermissions(long containerId, SQLiteConnection connection, SQLiteTransaction transaction)
        {
            using (SQLiteCommand command = new SQLiteCommand("", connection, transaction))
            {
                command.CommandText = "DELETE FROM UserContainer WHERE UserContainer.ContainerID = $containerId AND UserContainer.UpdateSetID IS NULL";
                command.Parameters.AddWithValue("$containerId", containerId);

                return command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Applies a user-to-permission map to the entry-point container and, optionally, to its
        /// children, all in one transaction. When addToChildren is set, bits are ORed into
        /// children's existing rows; when replaceChildren is set, children's rows are overwritten
        /// and untouched links removed. With neither flag set, only the root is changed. In every
        /// mode, root links for users not written are deleted. Returns false on failure with
        /// nothing committed.
        /// </summary>
        public static bool UpdatePermissions(long entryPoint, bool addToChildren, bool replaceChildren, Dictionary<long, ContainerPermission> userPermissions)
        {
            // Non-short-circuit AND on bools is still a logical AND; the two modes would otherwise
            // both write child rows in conflicting ways.
            if (addToChildren & replaceChildren)
            {
                throw new ArgumentException("Permissions update operation cannot be additive and replacing at the same time.");
            }

            using (SQLiteConnection connection = DatabaseSettings.GetConnection(false))
            {
                using (SQLiteTransaction transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        // Children are added to the update set when either mode asks for them;
                        // with neither flag set the set covers only the entry point's own scope.
                        long updateSetId = InitiateUpdateOperation(entryPoint, (addToChildren | replaceChildren), connection, transaction);
                        // Returning here leaves the transaction uncommitted; disposing it at the
                        // end of the using block rolls it back.
                        if (updateSetId == 0)
                        {
                            Log.Write("[CPUO] Failed to initiate update set for container permissions update operation.", LogCat.ERROR);
                            return false;
                        }

                        int rowsModified = 0;

                        // A null or empty map writes nothing, but the cleanup steps still run, so
                        // all untagged root links are deleted, and in replace mode all untagged
                        // child links as well.
                        if (userPermissions != null && userPermissions.Count > 0)
                        {
                            foreach (KeyValuePair<long, ContainerPermission> kvp in userPermissions)
                            {
                                // Users mapped to zero are skipped, so they are not tagged, and
                                // the cleanup steps below then remove their links.
                                if (kvp.Value != 0)
                                {
                                    Log.Write("[CPUO] Adding or updating user {0}.", LogCat.INFO, kvp.Key);

                                    // The root is always overwritten first, whatever mode is
                                    // chosen.
                                    rowsModified += AddOrReplacePermissions(updateSetId, entryPoint, 0, kvp.Key, kvp.Value, connection, transaction);
                                    if (addToChildren)
                                    {
                                        // This pass also covers the root, but ORing the root's
                                        // freshly written value with itself leaves it unchanged: 4
                                        // written, then 4 | 4 is still 4.
                                        rowsModified += AddOrUpdatePermissions(updateSetId, kvp.Key, kvp.Value, connection, transaction);
                                    }
                                    else if (replaceChildren)
                                    {
                                        // Excludes the entry point so the root row written just
                                        // above is not rewritten.
                                        rowsModified += AddOrReplacePermissions(updateSetId, 0, entryPoint, kvp.Key, kvp.Value, connection, transaction);
                                    }

                                    Log.Write("[CPUO] {0} total rows updated.", LogCat.INFO, rowsModified);
                                }
                            }
                        }

                        // Runs after all writes so that flags merged in by the additive pass are
                        // corrected too.
                        int affectedEntries = RemoveIncompatiblePermissions(updateSetId, connection, transaction);
                        Log.Write("[CPUO] {0} incompatible permissions corrected.", LogCat.INFO, affectedEntries);

                        int affectedLegacyRoot = RemoveContainerLegacyPermissions(entryPoint, connection, transaction);
                        Log.Write("[CPUO] {0} legacy permissions removed from the root container.", LogCat.INFO, affectedLegacyRoot);

                        // Only a replace purges child links left untouched by this run; additive
                        // and root-only runs keep other users' child links.
                        if (replaceChildren)
                        {
                            int purgedRows = RemoveLegacyPermissions(updateSetId, connection, transaction);
                            Log.Write("[CPUO] {0} legacy permissions removed during replace operation.", LogCat.INFO, purgedRows);
                        }

                        // Must come last among the steps because clearing the tags hides which
                        // rows this run wrote.
                        FinishUpdateSet(updateSetId, connection, transaction);

                        Log.Write("[CPUO] Finished.", LogCat.INFO);

                        transaction.Commit();
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Log.WriteException("Exception updating permissions.", ex);
                        // Any failure in the steps undoes every write in this run, including the
                        // update set rows.
                        transaction.Rollback();
                        return false;
                    }
                }
            }
        }
    }
}
