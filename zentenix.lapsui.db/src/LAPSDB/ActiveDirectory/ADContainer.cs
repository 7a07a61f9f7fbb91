/*
 * Maps rows of the SQLite ADContainer table to container objects, creates and migrates that table,
 * and offers instance loaders and writers plus static lookups by ID, GUID or distinguished name.
 * Each method opens its own connection through DatabaseSettings.GetConnection and runs its
 * statements without a shared transaction. Most reads only return rows whose UpdateSetID is NULL
 * or 0 and whose State has neither the Deleted nor the Disabled bit set. Instance loaders fill the
 * current object's fields and return whether a row matched. Insert writes a row and then reads its
 * ID back through GetContainerIDFromGUID, and the Entra self-service lookup relies on that same
 * Insert to create its container when none exists.
 */
using System;
using System.Collections.Generic;
using zentenix.activedirectory;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.system.ExtensionMethods;
using zentenix.system.Localization;
using System.Data.SQLite;
using zentenix.system;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory;

/// <summary>
/// Persisted container node: ParentID links containers into a tree inside the same table, and GUID
/// is the unique key that the upsert statements resolve conflicts on.
/// </summary>
[DatabaseAttr(8, 1)]
public class ADContainer : IDatabaseTable, IDatabaseCommon
{
    public long ContainerID { get; set; }
    public long ParentID { get; set; }
    public string Name { get; set; }
    public string DistinguishedName { get; set; }
    public string DisplayName { get; set; }
    public string GUID { get; set; }
    /// <summary>
    /// Rows with a NULL or 0 UpdateSetID are the only ones the filtered loaders and lookups return;
    /// a non-zero value hides the row from them.
    /// </summary>
    public long UpdateSetID { get; set; }
    public long Level { get; set; }
    public ContainerState State { get; set; } = ContainerState.Normal;

    public ContainerTypeValue ContainerType { get; set; } = ContainerTypeValue.ActiveDirectory;

    public long OwnerID { get; set; }

    public override string ToString()
    {
        return $"ContainerID: {ContainerID}, ParentID: {ParentID}, Name: {Name}, DN: {DistinguishedName}, GUID: {GUID}";
    }

    /// <summary>
    /// Stored as an integer and tested bit by bit, so values can be combined: State 6 is Deleted
    /// plus Disabled, and either visibility filter alone hides such a row.
    /// </summary>
    public enum ContainerState
    {
        Normal = 0,
        ToBeRemoved = 1,
        Deleted = 2,
        Disabled = 4,
        /// <summary>
        /// The aliases share values with the names above, so ToBeDeleted and ToBeRemoved are the
        /// same stored number and cannot be told apart after a read.
        /// </summary>
        ToBeDeleted = ToBeRemoved, ADDisabled = Disabled
    }

    /// <summary>
    /// Stored in the ContainerType column as an integer, so any alias reads back under whichever
    /// name shares its value.
    /// </summary>
    public enum ContainerTypeValue
    {
        ActiveDirectory = 0,
        Virtual = 1,
        EntraGroup = 2,
        EntraAdministrativeUnit = 3,
        EntraSelfService = 4,
        EntraAdminUnit = EntraAdministrativeUnit, EntraSecuredSecrets = EntraSelfService,
        AD = ActiveDirectory, Org = ActiveDirectory, EntraDevices = EntraGroup, EntraUser = EntraAdministrativeUnit, // zentenix.lapsui.service Ajax spellings
        Tenant = EntraGroup, EntraCollection = EntraAdministrativeUnit // zentenix.lapsui.service JSON spellings
    }

    /// <summary>
    /// The script holds several statements in one command. The ParentID foreign key cascades
    /// deletes to child containers where SQLite foreign key enforcement is on. UNIQUE (GUID) is
    /// what the ON CONFLICT (GUID) clauses in the insert methods depend on, and Path is NOT NULL,
    /// which is why the inserts write an empty string into it.
    /// </summary>
    public void CreateTable(SQLiteConnection connection)
    {
        using SQLiteCommand command = new SQLiteCommand(connection);
        command.CommandText = """
                              CREATE TABLE IF NOT EXISTS ADContainer (ContainerID INTEGER PRIMARY KEY AUTOINCREMENT, ParentID INTEGER NULL, Name VARCHAR(1000) NOT NULL, DistinguishedName VARCHAR(5000), DisplayName VARCHAR(1000) NULL, Path VARCHAR(5000) NOT NULL, GUID VARCHAR(64) NOT NULL, ContainerType INTEGER DEFAULT(0), UpdateSetID INTEGER NULL, State INTEGER NOT NULL DEFAULT(0), LastUpdate DATETIME NULL, InheritPermissions INTEGER NOT NULL DEFAULT(0), OwnerID INTEGER NULL DEFAULT(NULL), FOREIGN KEY (ParentID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, FOREIGN KEY (OwnerID) REFERENCES User (UserID) ON DELETE CASCADE, UNIQUE (GUID) ); CREATE INDEX idx_adcontainer_parentid ON ADContainer(ParentID); CREATE INDEX idx_adcontainer_ctype ON ADContainer(ContainerType); CREATE INDEX idx_adcontainer_owner ON ADContainer(OwnerID);
                              """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Each step runs when the stored version is below its threshold, so steps add up: from version
    /// 5 the ParentID index, the ContainerType column with its index, and OwnerID with its index
    /// are all applied, in that order, while from version 1 every step runs. No step has the
    /// threshold 4.
    /// </summary>
    public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
    {
        if (currentVersion < 2)
        {
            using SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = "ALTER TABLE ADContainer ADD DisplayName VARCHAR(1000) NULL";
            command.ExecuteNonQuery();
        }

        // SQLite only allows ALTER TABLE ADD COLUMN with NOT NULL when a non-null default is
        // given, so DEFAULT(0) is required here and also gives existing rows the Normal state.
        if (currentVersion < 3)
        {
            using SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = "ALTER TABLE ADContainer ADD State INTEGER NOT NULL DEFAULT(0)";
            command.ExecuteNonQuery();
        }

        if (currentVersion < 5)
        {
            using SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = "ALTER TABLE ADContainer ADD LastUpdate DATETIME NULL";
            command.ExecuteNonQuery();
        }

        if (currentVersion < 6)
        {
            using SQLiteCommand command = new SQLiteCommand(connection);
            command.CommandText = @"CREATE INDEX idx_adcontainer_parentid ON ADContainer(ParentID);";
            command.ExecuteNonQuery();
        }

        if (currentVersion < 7)
        {
            using SQLiteCommand setTypeCommand = new SQLiteCommand(connection);
            setTypeCommand.CommandText = @"ALTER TABLE ADContainer ADD ContainerType INTEGER DEFAULT(0)";
            setTypeCommand.ExecuteNonQuery();
            using SQLiteCommand indexCommand = new SQLiteCommand(connection);
            indexCommand.CommandText = @"CREATE INDEX idx_adcontainer_ctype ON ADContainer(ContainerType);";
            indexCommand.ExecuteNonQuery();
        }

        // SQLite requires an added column with a REFERENCES clause to default to NULL while
        // foreign keys are enforced, which DEFAULT(NULL) satisfies. The index is created in the
        // same command text.
        if (currentVersion < 8)
        {
            using SQLiteCommand setOwnerIDCommand = new SQLiteCommand(connection);
            setOwnerIDCommand.CommandText = @"ALTER TABLE ADContainer ADD OwnerID INTEGER NULL DEFAULT(NULL) REFERENCES User(UserID) ON DELETE CASCADE;CREATE INDEX idx_adcontainer_owner ON ADContainer(OwnerID);";
            setOwnerIDCommand.ExecuteNonQuery();
        }

    }

    /// <summary>
    /// Fills this instance from the row with the given ID and returns true, or returns false and
    /// leaves every field unchanged. Only seven columns are read, so State, UpdateSetID, Level and
    /// OwnerID keep whatever the instance already held.
    /// </summary>
    public bool LoadByID(long containerId, bool includeDeleted = false, bool includeDisabled = false)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        // The bound booleans are compared with 1, so passing true turns off that state filter. For
        // example, State 6 with includeDeleted true but includeDisabled false still fails, because
        // 6 & 4 is 4.
        command.CommandText = @"SELECT ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType FROM ADContainer WHERE ContainerID = $containerid AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND ($incdel = 1 OR (State & $stateDeleted) <> $stateDeleted) AND ($incdis = 1 OR (State & $stateDisabled) <> $stateDisabled) ";
        command.Parameters.AddWithValue("$containerid", containerId);
        command.Parameters.AddWithValue("$incdel", includeDeleted);
        command.Parameters.AddWithValue("$incdis", includeDisabled);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            ContainerID = reader.SafeGetInt64(0);
            ParentID = reader.SafeGetInt64(1);
            Name = reader.SafeGetString(2);
            DistinguishedName = reader.SafeGetString(3);
            DisplayName = reader.SafeGetString(4);
            GUID = reader.SafeGetString(5);
            ContainerType = (ContainerTypeValue)reader.SafeGetInt64(6);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same selection and field mapping as LoadByID, keyed on the unique GUID column instead of the
    /// ID.
    /// </summary>
    public bool LoadByGUID(string guid, bool includeDeleted = false, bool includeDisabled = false)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType FROM ADContainer WHERE GUID = $guid AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND ($incdel = 1 OR (State & $stateDeleted) <> $stateDeleted ) AND ($incdis = 1 OR (State & $stateDisabled) <> $stateDisabled )";
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$incdel", includeDeleted);
        command.Parameters.AddWithValue("$incdis", includeDisabled);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            ContainerID = reader.SafeGetInt64(0);
            ParentID = reader.SafeGetInt64(1);
            Name = reader.SafeGetString(2);
            DistinguishedName = reader.SafeGetString(3);
            DisplayName = reader.SafeGetString(4);
            GUID = reader.SafeGetString(5);
            ContainerType = (ContainerTypeValue)reader.SafeGetInt64(6);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Returns 0 both when no row has the GUID and when the row is hidden by the UpdateSetID or
    /// state filters. Insert depends on this, so an upsert onto a hidden row reports failure.
    /// </summary>
    public static long GetContainerIDFromGUID(string guid)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID FROM ADContainer WHERE GUID = $guid AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetInt64(0);
        }
        return 0;
    }

    /// <summary>
    /// Both outputs are set before the query so that callers get 0 and null when nothing matches.
    /// The name comes from COALESCE, so a stored DisplayName takes precedence over Name.
    /// </summary>
    public static void GetContainerIDAndNameFromGUID(string guid, out long containerId, out string name)
    {
        containerId = 0;
        name = null;
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID, COALESCE(DisplayName, Name) FROM ADContainer WHERE GUID = $guid AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            containerId = reader.SafeGetInt64(0);
            name = reader.SafeGetString(1);
        }
    }

    /// <summary>
    /// Returns null when no visible row has the GUID.
    /// </summary>
    public static string GetContainerDistinguishedNameFromGUID(string guid)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT DistinguishedName FROM ADContainer WHERE GUID = $guid AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$guid", guid);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetString(0);
        }
        return null;
    }
    /// <summary>
    /// Returns null when the ID is missing or its row is hidden by the UpdateSetID or state
    /// filters.
    /// </summary>
    public static string GetContainerDistinguishedNameFromID(long id)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT DistinguishedName FROM ADContainer WHERE ContainerID = $id AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetString(0);
        }
        return null;
    }


    /// <summary>
    /// Prefers DisplayName over Name through COALESCE, and returns null when no visible row
    /// matches.
    /// </summary>
    public static string GetContainerNameFromID(long id)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT COALESCE(DisplayName, Name) FROM ADContainer WHERE ContainerID = $id AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$id", id);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetString(0);
        }
        return null;
    }

    /// <summary>
    /// Exact match on the stored distinguished name; returns 0 when no visible row matches.
    /// </summary>
    public static long GetContainerIDFromDistinguishedName(string distinguishedName)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID FROM ADContainer WHERE DistinguishedName = $dn AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$dn", distinguishedName);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetInt64(0);
        }
        return 0;
    }
    /// <summary>
    /// Returns null when no visible row has exactly this distinguished name.
    /// </summary>
    public static string GetContainerGUIDFromDistinguishedName(string distinguishedName)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT GUID FROM ADContainer WHERE DistinguishedName = $dn AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled ";
        command.Parameters.AddWithValue("$dn", distinguishedName);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetString(0);
        }
        return null;
    }

    /// <summary>
    /// Selects rows whose distinguished name starts with DC=, which excludes any name with an OU or
    /// CN prefix. SQLite LIKE is case-insensitive for ASCII, so dc= also matches. Self-service
    /// containers are excluded, names are sorted without regard to case, and an empty list is
    /// returned when nothing matches.
    /// </summary>
    public static IReadOnlyList<TopLevelDomainInfo> GetTopLevelDomainIDs()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID, Name, DistinguishedName, GUID FROM ADContainer WHERE DistinguishedName LIKE 'DC=%' AND (UpdateSetID IS NULL OR UpdateSetID = 0) AND (State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled AND ContainerType <> $typeEntraSS ORDER BY Name COLLATE NOCASE ASC";
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        command.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSelfService);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        List<TopLevelDomainInfo> result = [];
        while (reader.Read())
        {
            result.Add(new TopLevelDomainInfo
            {
                ContainerID = reader.SafeGetInt64(0),
                Name = reader.SafeGetString(1),
                DistinguishedName = reader.SafeGetString(2),
                Guid = reader.SafeGetString(3)
            });
        }
        return result;
    }

    /// <summary>
    /// Picks a single visible, non-self-service container with the smallest COALESCE(ParentID, 0).
    /// A row with a NULL parent sorts as 0, ahead of any row whose parent is an ID. LIMIT 0,1 means
    /// offset 0, one row, and ties fall in whatever order SQLite returns.
    /// </summary>
    public bool LoadRootForAdmin()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT DISTINCT ADContainer.ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType FROM ADContainer WHERE (ADContainer.UpdateSetID IS NULL OR ADContainer.UpdateSetID = 0) AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (State & $stateDisabled) <> $stateDisabled AND ContainerType <> $typeEntraSS ORDER BY COALESCE(ParentID, 0) ASC LIMIT 0,1";
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        command.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSelfService);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            ContainerID = reader.SafeGetInt64(0);
            ParentID = reader.SafeGetInt64(1);
            Name = reader.SafeGetString(2);
            DistinguishedName = reader.SafeGetString(3);
            DisplayName = reader.SafeGetString(4);
            GUID = reader.SafeGetString(5);
            ContainerType = (ContainerTypeValue)reader.SafeGetInt64(6);
            return true;
        }
        return false;
    }
    /// <summary>
    /// Like LoadRootForAdmin, but limited to containers for which UserContainer grants positive
    /// UserPermissions, either to the user directly or to a group whose UserGroup membership
    /// includes the user.
    /// </summary>
    public bool LoadRootForUser(long userId)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        // The LEFT JOIN treats uc.UserID as a group ID and keeps only memberships of this user, so
        // the OR accepts a direct grant as well as a grant made through any of the user's groups.
        command.CommandText = @"SELECT DISTINCT ADContainer.ContainerID, ParentID, Name, DistinguishedName, DisplayName, GUID, ContainerType FROM ADContainer JOIN UserContainer AS uc ON uc.ContainerID = ADContainer.ContainerID LEFT JOIN UserGroup AS ug ON ug.GroupID = uc.UserID AND ug.UserID = $userid WHERE (ADContainer.UpdateSetID IS NULL OR ADContainer.UpdateSetID = 0) AND (ADContainer.State & $stateDeleted) <> $stateDeleted AND (ADContainer.State & $stateDisabled) <> $stateDisabled AND ( uc.UserID = $userid OR ug.UserID = $userid ) AND uc.UserPermissions > 0 AND ContainerType <> $typeEntraSS ORDER BY COALESCE(ParentID, 0) ASC LIMIT 0,1";
        command.Parameters.AddWithValue("$userid", userId);
        command.Parameters.AddWithValue("$stateDeleted", (int)ContainerState.Deleted);
        command.Parameters.AddWithValue("$stateDisabled", (int)ContainerState.Disabled);
        command.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSelfService);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            ContainerID = reader.SafeGetInt64(0);
            ParentID = reader.SafeGetInt64(1);
            Name = reader.SafeGetString(2);
            DistinguishedName = reader.SafeGetString(3);
            DisplayName = reader.SafeGetString(4);
            GUID = reader.SafeGetString(5);
            ContainerType = (ContainerTypeValue)reader.SafeGetInt64(6);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Upserts on GUID. A new GUID inserts a row with UpdateSetID NULL and an empty Path, while an
    /// existing GUID only gets its Name and DistinguishedName overwritten, so its parent, display
    /// name and type are kept. Success is judged by reading the ID back through the filtered
    /// GetContainerIDFromGUID.
    /// </summary>
    public bool Insert()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"INSERT INTO ADContainer (ParentID, Name, DistinguishedName, DisplayName, GUID, Path, ContainerType, UpdateSetID, InheritPermissions) VALUES ($parent, $name, $dn, $dname, $guid, '', $type, NULL, 0) ON CONFLICT (GUID) DO UPDATE SET Name = excluded.Name, DistinguishedName = excluded.DistinguishedName";
        // ParentID 0 is the marker for a root container and is stored as NULL.
        if (ParentID == 0)
        {
            command.Parameters.AddWithValue("$parent", System.DBNull.Value);
        }
        else
        {
            command.Parameters.AddWithValue("$parent", ParentID);
        }
        command.Parameters.AddWithValue("$name", Name);
        command.Parameters.AddWithValue("$dn", DistinguishedName);
        command.Parameters.AddWithValue("$dname", DisplayName);
        command.Parameters.AddWithValue("$guid", GUID);
        command.Parameters.AddWithValue("$type", (int)ContainerType);
        command.ExecuteNonQuery();
        ContainerID = GetContainerIDFromGUID(GUID);
        if (ContainerID > 0)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Overwrites the row matched by ContainerID, GUID included, and returns true when a row
    /// changed. ContainerType and State are not written. A GUID already used by another row
    /// violates the UNIQUE constraint, and SQLite raises an error instead of updating.
    /// </summary>
    public bool Update()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"UPDATE ADContainer SET ParentID = $parent, Name = $name, DistinguishedName = $dn, DisplayName = $dname, GUID = $guid WHERE ContainerID = $containerid";
        command.Parameters.AddWithValue("$containerid", ContainerID);
        if (ParentID == 0)
        {
            command.Parameters.AddWithValue("$parent", System.DBNull.Value);
        }
        else
        {
            command.Parameters.AddWithValue("$parent", ParentID);
        }
        command.Parameters.AddWithValue("$name", Name);
        command.Parameters.AddWithValue("$dn", DistinguishedName);
        command.Parameters.AddWithValue("$dname", DisplayName);
        command.Parameters.AddWithValue("$guid", GUID);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Upsert used during update runs. On conflict it also overwrites UpdateSetID, resets State to
    /// 0 and stamps LastUpdate, so a row that was marked deleted or disabled becomes Normal again.
    /// ParentID, DisplayName and ContainerType of an existing row are kept.
    /// </summary>
    public bool InsertForUpdateOperation()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"INSERT INTO ADContainer (ParentID, Name, DistinguishedName, DisplayName, GUID, Path, ContainerType, UpdateSetID, State, InheritPermissions, LastUpdate) VALUES ($parent, $name, $dn, $dname, $guid, '', $type, $updateSetId, $stateNormal, 0, DATETIME('now')) ON CONFLICT (GUID) DO UPDATE SET Name = excluded.Name, DistinguishedName = excluded.DistinguishedName, UpdateSetID = excluded.UpdateSetID, State = excluded.State, LastUpdate = DATETIME('now')";
        if (ParentID == 0)
        {
            command.Parameters.AddWithValue("$parent", System.DBNull.Value);
        }
        else
        {
            command.Parameters.AddWithValue("$parent", ParentID);
        }
        command.Parameters.AddWithValue("$name", Name);
        command.Parameters.AddWithValue("$dn", DistinguishedName);
        command.Parameters.AddWithValue("$dname", DisplayName);
        command.Parameters.AddWithValue("$guid", GUID);
        command.Parameters.AddWithValue("$type", (int)ContainerType);
        command.Parameters.AddNullableInt64("$updateSetId", UpdateSetID);
        command.Parameters.AddWithValue("$stateNormal", 0);
        command.ExecuteNonQuery();
        using SQLiteCommand idCommand = new SQLiteCommand(conn);
        idCommand.CommandText = @"SELECT ContainerID FROM ADContainer WHERE GUID = $guid";
        idCommand.Parameters.AddWithValue("$guid", GUID);
        object idValue = idCommand.ExecuteScalar();
        // ExecuteScalar returns null when no row matches, so both null and DBNull map to 0, which
        // yields false.
        ContainerID = idValue == null || idValue == DBNull.Value ? 0 : Convert.ToInt64(idValue);
        if (ContainerID > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Clears every state bit at once, not just one, and refreshes LastUpdate. Returns false when
    /// no row has this ContainerID.
    /// </summary>
    public bool SetStateNormal()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"UPDATE ADContainer SET State = $stateNormal, LastUpdate = DATETIME('now') WHERE ContainerID = $containerid";
        command.Parameters.AddWithValue("$containerid", ContainerID);
        command.Parameters.AddWithValue("$stateNormal", 0);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// UpdateSetID 0 is written as NULL, which makes the row visible again to the filtered loaders
    /// because they accept both NULL and 0.
    /// </summary>
    [Obsolete("Update Sets are no longer required")]
    public bool SaveUpdateSetID()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = "UPDATE ADContainer SET UpdateSetID = $updateSetId WHERE ContainerID = $containerid";
        command.Parameters.AddWithValue("$containerid", ContainerID);
        if (UpdateSetID == 0)
        {
            command.Parameters.AddWithValue("$updateSetId", System.DBNull.Value);
        }
        else
        {
            command.Parameters.AddWithValue("$updateSetId", UpdateSetID);
        }
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Hard delete by ID. Where foreign key enforcement is on, child containers go too through the
    /// ParentID cascade. Returns false when no row matched.
    /// </summary>
    private bool DeleteById(long containerId)
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = "DELETE FROM ADContainer WHERE ContainerID = $containerid";
        command.Parameters.AddWithValue("$containerid", containerId);
        return command.ExecuteNonQuery() > 0;
    }

    /// <summary>
    /// Deletes the row identified by this instance's current ContainerID.
    /// </summary>
    public bool Delete()
    {
        using var conn = DatabaseSettings.GetConnection();
        return DeleteById(ContainerID);
    }

    /// <summary>
    /// Returns null for a blank distinguished name and leaves every other conversion to
    /// DomainHelper.
    /// </summary>
    public string DistinguishedNameToPath()
    {
        if (string.IsNullOrWhiteSpace(DistinguishedName))
        {
            return null;
        }
        return DomainHelper.DistinguishedNameToPath(DistinguishedName);
    }

    /// <summary>
    /// Builds an HTML fragment, not plain text: every name is HTML-encoded, and when both names are
    /// blank the result is the already-escaped text for &lt;Unknown&gt;.
    /// </summary>
    public string GetDisplayName(Language userLanguage, bool highlightDisplayName = true)
    {
        if (string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(DisplayName))
        {
            return "&lt;Unknown&gt;";
        }
        // A null language falls back to the system language, which only the renamed-container
        // tooltip below uses.
        userLanguage ??= Language.GetSystemLanguage();
        // Aliases sharing these values, such as Tenant or EntraCollection, also take this branch,
        // which always shows DisplayName and never falls back to Name.
        if (ContainerType == ContainerTypeValue.EntraAdministrativeUnit || ContainerType == ContainerTypeValue.EntraGroup)
        {
            return highlightDisplayName ? string.Format("<span class=\"text-info-dark\">{0}</span>", DisplayName.HTMLEncode()) : DisplayName.HTMLEncode();
        }
        // A non-blank DisplayName on another type counts as a rename. When highlighted, the
        // tooltip shows the localized label followed by the original Name in quotes.
        if (!string.IsNullOrWhiteSpace(DisplayName))
        {
            return highlightDisplayName ? string.Format("<span class=\"text-info\" title=\"{0} '{1}'\">{2}</span>", userLanguage.GetString("label_ContainerRenamedFrom"), Name.HTMLEncode(), DisplayName.HTMLEncode()) : DisplayName.HTMLEncode();
        }
        return Name.HTMLEncode();
    }

    /// <summary>
    /// Container paired with the current user's permission and a list of related containers, both
    /// filled by callers.
    /// </summary>
    public class ADContainerWithPermission : ADContainer
    {
        public ContainerPermission UserPermission;
        public List<ADContainerWithPermission> Siblings;
    }

    /// <summary>
    /// Lightweight result row for GetTopLevelDomainIDs; note that its Guid property is named
    /// differently from ADContainer.GUID.
    /// </summary>
    public class TopLevelDomainInfo
    {
        public long ContainerID { get; set; }
        public string Name { get; set; }
        public string DistinguishedName { get; set; }
        public string Guid { get; set; }
    }

    /// <summary>
    /// Returns the first self-service container regardless of its state or UpdateSetID, and creates
    /// one when none exists, so a call can write to the database.
    /// </summary>
    public static long GetEntraSelfServiceContainerId()
    {
        using var conn = DatabaseSettings.GetConnection();
        using SQLiteCommand command = new SQLiteCommand(conn);
        command.CommandText = @"SELECT ContainerID FROM ADContainer WHERE ContainerType = $typeEntraSS LIMIT 0,1";
        command.Parameters.AddWithValue("$typeEntraSS", (int)ContainerTypeValue.EntraSelfService);
        using SQLiteDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SingleResult);
        if (reader.Read())
        {
            return reader.SafeGetInt64(0);
        }
        // There is not yet an EntraSelfService table entry, need to create that here, as it can be used for adding new users
        return CreateEntraSelfServiceContainerId();
    }

    /// <summary>
    /// Returns -1 when Insert fails. The GUID is new on every call, so the upsert never meets a
    /// conflict, and ParentID 0 is stored as NULL so the container sits at the root. State is not
    /// part of Insert's column list, so the table default of 0 applies.
    /// </summary>
    private static long CreateEntraSelfServiceContainerId()
    {
        ADContainer container = new ADContainer();
        container.ContainerType = ContainerTypeValue.EntraSelfService;
        container.DisplayName = null;
        container.DistinguishedName = "OU=Entra Self-Service (Owned),DC=Entra";
        container.GUID = Guid.NewGuid().ToString();
        container.Name = "Entra Self-Service Functional Container";
        container.ParentID = 0;  // ROOT
        container.State = ContainerState.Normal;
        if (container.Insert())
        {
            return container.ContainerID;
        }
        return -1;
    }
}
