using zentenix.lapsui.db.common;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;

namespace zentenix.lapsui.db.LAPSDB.UserSettings
{
  /// <summary>
  /// Self Service class
  /// </summary>
  [DatabaseAttr(7, 2)]
  public class SelfService : IDatabaseTable, IDatabaseCommon
  {

    /// <summary>
    /// Self Service option
    /// </summary>
    public enum SelfServiceOption
    {
      /// <summary>
      /// Stored as an integer. Queries compare this value for equality, not as a bit test, so each
      /// entry holds exactly one of these values.
      /// </summary>
      None = 0,
      RequiresAuthorisation = 1,
      RequiresJustification = 2,
      AuthRequired = RequiresAuthorisation, JustificationRequired = RequiresJustification, // zentenix.lapsui.service's spellings
      AuthoriserValidated = RequiresAuthorisation, JustificationValidated = RequiresJustification
    }

    /// <summary>
    /// Status flags
    /// </summary>
    public enum SelfServiceStatus
    {
      /// <summary>
      /// None
      /// </summary>
      None = 0,
      /// <summary>
      /// Deleted
      /// </summary>
      Deleted = 1
    }

    /// <summary>
    /// The hostname to be used for managedby lookups
    /// When, following the discovery introduction of a new container, the LAPS server no longer has visibility of the computer hostname,
    /// this is instanciated to avoid re-key wasteage
    /// </summary>
    public const string MANAGED_BY_DUMMY_GUID = "managed-by-placeholder-record";

    /// <summary>
    /// The GUID to be used as the container distinguishedname when adding computers cached from Entra to self service,
    /// in order that they are not treated as an AD computer
    /// </summary>
    public const string ENTRA_SS_DEVICE_DUMMY_GUID = "entra-self-service-device-placeholder-record";

    /// <summary>
    /// Options to be passed to GetSelfServiceComputersForUser.
    /// These are bitwise flags governing which return values are included in the request.
    /// </summary>
    [Flags]
    public enum GetSelfServiceComputerOptions
    {
      /// <summary>
      /// No options.
      /// </summary>
      None = 0,
      /// <summary>
      /// Include computer objects discovered by LAPS liveimport.
      /// </summary>
      IncludeADComputers = 1 << 0,
      /// <summary>
      /// Include expired entries in the request.
      /// </summary>
      IncludeExpired = 1 << 1,
      /// <summary>
      /// Include entra-named devices (ie, cached from the entra library).
      /// </summary>
      IncludeEntraNamedDevices = 1 << 2,
      OnlyActive = IncludeADComputers | IncludeEntraNamedDevices, OnlyEntra = IncludeEntraNamedDevices, // zentenix.lapsui.service's spellings
      OnlyManagedByADGroup = IncludeADComputers, OnlyOwnedByADUsers = IncludeEntraNamedDevices // zentenix.lapsui.service Ajax spellings
    }

    /// <summary>
    /// Self service computer
    /// </summary>
    public long SelfServiceID { get; set; }
    /// <summary>
    /// UserID
    /// </summary>
    public long UserID { get; set; }
    /// <summary>
    /// Hostname
    /// </summary>
    public string Hostname { get; set; }
    /// <summary>
    /// Container distinguished name
    /// </summary>
    public string ContainerDistinguishedName { get; set; }
    /// <summary>
    /// GUID
    /// </summary>
    public string GUID { get; set; }
    /// <summary>
    /// TenantID (when stored recorded as originating from an Entra container). nb, NOT encrypted.
    /// </summary>
    public long TenantID { get; set; }
    /// <summary>
    /// Options
    /// </summary>
    public SelfServiceOption Options { get; set; }
    /// <summary>
    /// Authoriser ID
    /// </summary>
    public long AuthoriserID { get; set; }
    /// <summary>
    /// Expiry date (required if a password age policy has been applied to the selfservice container)
    /// </summary>
    public DateTime? Expiry { get; set; }
    /// <summary>
    /// Last updated datetime (in UTC)
    /// </summary>
    public DateTime? LastUpdated { get; set; }

    /// <summary>
    /// Status flags
    /// </summary>
    public SelfServiceStatus Status { get; set; }

    /// <summary>
    /// Create table in database.
    /// 
    /// The Options, AuthoriserID, Expiry, TenantID, LastUpdated and Status columns were introduced subsequently with migrations:
    /// - currentVersion &lt; 2 migration adds Options column
    /// - currentVersion &lt; 3 migration adds AuthoriserID column
    /// - currentVersion &lt; 4 migration adds Expiry column
    /// - currentVersion &lt; 6 migration adds TenantID column
    /// - currentVersion &lt; 7 migration adds LastUpdated and Status columns
    /// </summary>
    /// <param name="connection">
    /// SQLite connection from which to create table
    /// </param>
    public void CreateTable(SQLiteConnection connection)
    {
      // Builds the latest layout in one step, including the columns that later migrations add.
      // When UpdateTable rebuilds the table through this method, the later ColumnExists checks
      // find those columns and skip their steps.
      using (SQLiteCommand cmd = new SQLiteCommand(connection))
      {
        // Deleting a User row cascades to every entry it owns and to every entry it is the
        // authoriser of. UNIQUE(UserID, GUID) is the conflict target that Insert and UpsertBatch
        // rely on, so each user or group holds at most one entry per computer GUID.
        cmd.CommandText = "" +
          "CREATE TABLE IF NOT EXISTS SelfService (" +
          "SelfServiceID INTEGER PRIMARY KEY AUTOINCREMENT, " +
          "UserID INTEGER NOT NULL, " +
          "Hostname VARCHAR(1000) NOT NULL, " +
          "ContainerDistinguishedName VARCHAR(5000) NOT NULL, " +
          "GUID VARCHAR(64) NOT NULL, " +
          "Options INTEGER NOT NULL, " +
          "AuthoriserID INTEGER NULL, " +
          "TenantID INTEGER NULL, " +
          "Expiry DATETIME NULL, " +
          "LastUpdated DATETIME NULL, " +
          "Status INTEGER NOT NULL DEFAULT(0), " +
          "FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
          "FOREIGN KEY (AuthoriserID) REFERENCES User (UserID) ON DELETE CASCADE, " +
          "UNIQUE(UserID, GUID) " +
          "); " +
          "CREATE INDEX idx_selfservice_userid ON SelfService(UserID); " +
          "CREATE INDEX idx_selfservice_authid ON SelfService(AuthoriserID); "
          ;
        cmd.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// To string
    /// </summary>
    /// <returns>
    /// Self service as text
    /// </returns>
    public override string ToString()
    {
      // Used as a short text form made of the owner ID, hostname and container DN.
      return $"{UserID}, {Hostname}, {ContainerDistinguishedName}";
    }

    /// <summary>
    /// Update table in database
    /// </summary>
    /// <param name="connection">
    /// SQLite connection
    /// </param>
    /// <param name="currentVersion">
    /// Current version
    /// </param>
    /// <param name="newVersion">
    /// New version
    /// </param>
    public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
    {
      // Every migration step checks both the stored version and whether the column already exists.
      // A step that was applied but never recorded therefore does not run a second time.
      if (currentVersion < 2 && !DatabaseSettings.ColumnExists(connection, "SelfService", "Options"))
      {
        using (SQLiteCommand selfServiceTableUpdate3cmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate3cmd.CommandText = "" +
            "ALTER TABLE SelfService ADD Options INTEGER NOT NULL DEFAULT(0)";
          selfServiceTableUpdate3cmd.ExecuteNonQuery();
        }
      }
      // The table is renamed and rebuilt here rather than altered. This gives it the full
      // CreateTable definition, including the foreign key on AuthoriserID. Keep the order rename,
      // create, copy, drop: the copy reads from SelfService_old, so the old table has to outlive
      // the new one's creation.
      if (currentVersion < 3 && !DatabaseSettings.ColumnExists(connection, "SelfService", "AuthoriserID"))
      {
        using (SQLiteCommand selfServiceTableUpdate3cmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate3cmd.CommandText = "" +
            "ALTER TABLE SelfService RENAME TO SelfService_old";
          selfServiceTableUpdate3cmd.ExecuteNonQuery();
        }

        this.CreateTable(connection);

        using (SQLiteCommand selfTableUpdateDatacmd = new SQLiteCommand(connection))
        {
          // The old layout has no AuthoriserID, so it is set to NULL. Columns the old layout lacks
          // take their CreateTable defaults: Status becomes 0 and Expiry becomes NULL.
          selfTableUpdateDatacmd.CommandText = "" +
          "INSERT INTO SelfService (UserID, Hostname, ContainerDistinguishedName, GUID, Options, AuthoriserID) SELECT UserID, Hostname, ContainerDistinguishedName, GUID, Options, NULL FROM SelfService_old";
          selfTableUpdateDatacmd.ExecuteNonQuery();
        }

        using (SQLiteCommand selfServiceTableUpdate3bcmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate3bcmd.CommandText = "" +
            "DROP TABLE SelfService_old";
          selfServiceTableUpdate3bcmd.ExecuteNonQuery();
        }
      }

      if (currentVersion < 4 && !DatabaseSettings.ColumnExists(connection, "SelfService", "Expiry"))
      {
        using (SQLiteCommand selfServiceTableUpdate4cmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate4cmd.CommandText = "" +
            "ALTER TABLE SelfService ADD Expiry DATETIME NULL";
          selfServiceTableUpdate4cmd.ExecuteNonQuery();
        }
      }

      // IF NOT EXISTS lets this step run on a table that CreateTable has just rebuilt with the
      // same indexes.
      if (currentVersion < 5)
      {
        using (SQLiteCommand selfServiceTableUpdate4cmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate4cmd.CommandText = ""+
            "CREATE INDEX IF NOT EXISTS idx_selfservice_userid ON SelfService(UserID); "+
            "CREATE INDEX IF NOT EXISTS idx_selfservice_authid ON SelfService(AuthoriserID); ";
          selfServiceTableUpdate4cmd.ExecuteNonQuery();
        }
      }

      if (currentVersion < 6 && !DatabaseSettings.ColumnExists(connection, "SelfService", "TenantID"))
      {
        using (SQLiteCommand selfServiceTableUpdate6cmd = new SQLiteCommand(connection))
        {
          selfServiceTableUpdate6cmd.CommandText = "" +
            "ALTER TABLE SelfService ADD TenantID INTEGER NULL";
          selfServiceTableUpdate6cmd.ExecuteNonQuery();
        }
      }

      // The two columns are checked one at a time, so a table that has only one of them gets the
      // other.
      if (currentVersion < 7)
      {
        if (!DatabaseSettings.ColumnExists(connection, "SelfService", "LastUpdated"))
        {
          using (SQLiteCommand selfServiceTableUpdate7cmda = new SQLiteCommand(connection))
          {
            selfServiceTableUpdate7cmda.CommandText = "" +
              "ALTER TABLE SelfService ADD LastUpdated DATETIME NULL";
            selfServiceTableUpdate7cmda.ExecuteNonQuery();
          }
        }
        if (!DatabaseSettings.ColumnExists(connection, "SelfService", "Status"))
        {
          using (SQLiteCommand selfServiceTableUpdate7cmdb = new SQLiteCommand(connection))
          {
            selfServiceTableUpdate7cmdb.CommandText = "" +
              "ALTER TABLE SelfService ADD Status INTEGER NOT NULL DEFAULT(0)";
            selfServiceTableUpdate7cmdb.ExecuteNonQuery();
          }
        }
      }
    }

    /// <summary>
    /// Load record by ID
    /// </summary>
    /// <param name="rowId">
    /// Row ID to search
    /// </param>
    /// <returns>
    /// True if found
    /// </returns>
    public bool LoadByID(long rowId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // SELECT
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Rows whose Status equals Deleted are reported as not found. The object is then left
          // unchanged and false is returned.
          cmd.CommandText = "SELECT SelfServiceID, UserID, Hostname, ContainerDistinguishedName, GUID, TenantID, Options, AuthoriserID, Expiry, LastUpdated, Status FROM SelfService WHERE SelfServiceID = $rowid AND Status <> $statdeleted";
          cmd.Parameters.AddWithValue("$rowid", rowId);
          cmd.Parameters.AddWithValue("$statdeleted", (long) SelfServiceStatus.Deleted);
          using (SQLiteDataReaderEx dr = new SQLiteDataReaderEx(cmd.ExecuteReader()))
          {
            if (dr.Read())
            {
              this.SelfServiceID = dr.SafeGetInt64("SelfServiceID");
              this.UserID = dr.SafeGetInt64("UserID");
              this.Hostname = dr.SafeGetString("Hostname");
              this.ContainerDistinguishedName = dr.SafeGetString("ContainerDistinguishedName");
              this.GUID = dr.SafeGetString("GUID");
              this.TenantID = dr.SafeGetInt64("TenantID");
              this.Options = (SelfServiceOption)dr.SafeGetInt64("Options");
              this.AuthoriserID = dr.SafeGetInt64("AuthoriserID");
              this.Expiry = dr.SafeGetDateTime("Expiry");
              this.LastUpdated = dr.SafeGetDateTime("LastUpdated");
              this.Status = (SelfServiceStatus)dr.SafeGetInt64("Status");

              return true;
            }
            return false;
          }
        }
      }
    }

    /// <summary>
    /// Internal function to refresh ID following insert - because we can't obtain this during the insert or replace query
    /// </summary>
    /// <returns>
    /// True if found
    /// </returns>
    private bool RefreshID()
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // SELECT
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The lookup goes through the unique (UserID, GUID) pair, because after the upsert that
          // pair identifies the row whether it was newly inserted or updated.
          cmd.CommandText = "SELECT SelfServiceID FROM SelfService WHERE UserID = $userid AND GUID = $guid";
          cmd.Parameters.AddWithValue("$userid", this.UserID);
          cmd.Parameters.AddWithValue("$guid", this.GUID);

          this.SelfServiceID = cmd.ExecuteInt64();

          // IDs from AUTOINCREMENT start at 1, so a result of 0 or below means no row was found.
          return this.SelfServiceID > 0;
        }
      }
    }

    /// <summary>
    /// Insert
    /// </summary>
    /// <returns>
    /// True if inserted
    /// </returns>
    public bool Insert()
    {
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // This is an upsert on (UserID, GUID). On conflict it rewrites the listed columns and
          // resets Status to 0, so saving an entry that was soft-deleted brings it back. TenantID
          // is not in the SET list, so an existing row keeps its stored TenantID.
          // CURRENT_TIMESTAMP is UTC in SQLite.
          cmd.CommandText = "INSERT INTO SelfService (UserID, Hostname, ContainerDistinguishedName, GUID, TenantID, Options, AuthoriserID, Expiry, LastUpdated, Status) VALUES ($userid, $hostname, $cdn, $guid, $tenantid, $options, $authoriser, $expiry, CURRENT_TIMESTAMP, 0) " +
            "ON CONFLICT (UserID, GUID) DO UPDATE SET Hostname = excluded.Hostname, ContainerDistinguishedName = excluded.ContainerDistinguishedName, Options = excluded.Options, AuthoriserID = excluded.AuthoriserID, Expiry = excluded.Expiry, LastUpdated = excluded.LastUpdated, Status = excluded.Status ";
          cmd.Parameters.AddWithValue("$userid", this.UserID);
          cmd.Parameters.AddWithValue("$hostname", this.Hostname);
          cmd.Parameters.AddWithValue("$cdn", this.ContainerDistinguishedName);
          cmd.Parameters.AddWithValue("$guid", this.GUID);
          cmd.Parameters.AddWithValue("$tenantid", this.TenantID);
          cmd.Parameters.AddWithValue("$options", (long)this.Options);
          DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$authoriser", this.AuthoriserID);
          if (this.Expiry.HasValue)
          {
            cmd.Parameters.AddWithValue("$expiry", DatabaseSettings.DateTimeToDBString(this.Expiry.Value));
          }
          else
          {
            cmd.Parameters.AddWithValue("$expiry", System.DBNull.Value);
          }

          // The count is 1 whether the row was inserted or updated through the conflict clause, so
          // both paths go on to refresh the ID.
          if (cmd.ExecuteNonQuery() > 0)
          {
            return this.RefreshID();
          }

          return false;
        }
      }
    }

    /// <summary>
    /// Batch insert/update of self service computers.
    /// Uses a single statement for optimal performance.
    /// </summary>
    /// <param name="selfServiceComputers">
    /// List of SelfService computers to insert or update
    /// </param>
    /// <returns>
    /// True if successful
    /// </returns>
    public static bool UpsertBatch(List<SelfService> selfServiceComputers)
    {
      // A null or empty list counts as success with nothing written. Without this check the
      // statement would have an empty VALUES list.
      if (selfServiceComputers == null || selfServiceComputers.Count == 0)
      {
        return true;
      }

      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Build a single query with multiple value sets
          List<string> valueSets = new List<string>();
          // Each row gets its own numbered parameter names. For example, the third computer binds
          // $userid_2, $hostname_2 and so on, so the values of different rows never collide within
          // the one command.
          int paramIndex = 0;
          
          foreach (var selfService in selfServiceComputers)
          {
            string valueSet = $"($userid_{paramIndex}, $hostname_{paramIndex}, $cdn_{paramIndex}, $guid_{paramIndex}, " +
                             $"$tenid_{paramIndex}, $options_{paramIndex}, $auth_{paramIndex}, $expiry_{paramIndex}, CURRENT_TIMESTAMP, 0)";
            valueSets.Add(valueSet);

            cmd.Parameters.AddWithValue($"$userid_{paramIndex}", selfService.UserID);
            cmd.Parameters.AddWithValue($"$hostname_{paramIndex}", selfService.Hostname);
            cmd.Parameters.AddWithValue($"$cdn_{paramIndex}", selfService.ContainerDistinguishedName);
            cmd.Parameters.AddWithValue($"$guid_{paramIndex}", selfService.GUID);
            cmd.Parameters.AddWithValue($"$tenid_{paramIndex}", selfService.TenantID);
            cmd.Parameters.AddWithValue($"$options_{paramIndex}", (long)selfService.Options);
            DatabaseHelpers.AddNullableInt64(cmd.Parameters, $"$auth_{paramIndex}", selfService.AuthoriserID);
            // The nullable Expiry is passed straight to the overload that takes DateTime?, unlike
            // Insert, which binds DBNull itself.
            cmd.Parameters.AddWithValue($"$expiry_{paramIndex}", DatabaseSettings.DateTimeToDBString(selfService.Expiry));
            paramIndex++;
          }

          // All rows go in one statement, so they succeed or fail together. Like Insert, a
          // conflict resets Status to 0 and leaves TenantID as stored. The object IDs are not
          // refreshed afterwards.
          cmd.CommandText = "INSERT INTO SelfService (UserID, Hostname, ContainerDistinguishedName, GUID, TenantID, Options, AuthoriserID, Expiry, LastUpdated, Status) VALUES " +
                           string.Join(", ", valueSets) + " " +
                           "ON CONFLICT (UserID, GUID) DO UPDATE SET Hostname = excluded.Hostname, ContainerDistinguishedName = excluded.ContainerDistinguishedName, Options = excluded.Options, AuthoriserID = excluded.AuthoriserID, Expiry = excluded.Expiry, LastUpdated = excluded.LastUpdated, Status = excluded.Status ";

          // A positive count means at least one row was inserted or updated. It does not mean
          // every row in the list was.
          if (cmd.ExecuteNonQuery() > 0)
          {
            return true;
          }

          return false;
        }
      }
    }

    /// <summary>
    /// Update
    /// </summary>
    /// <returns>
    /// True if updated
    /// </returns>
    public bool Update()
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // UPDATE
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The row is matched by SelfServiceID alone. Status is forced back to 0, so updating a
          // soft-deleted entry restores it. Setting UserID or GUID to a pair another row already
          // holds breaks the unique constraint and makes the statement fail.
          cmd.CommandText = "UPDATE SelfService SET UserID = $userid, Hostname = $hostname, " +
            "ContainerDistinguishedName = $cdn, GUID = $guid, TenantID = $tenantid, Options = $options, AuthoriserID = $authoriser, Expiry = $expiry, LastUpdated = CURRENT_TIMESTAMP, Status = 0 WHERE SelfServiceID = $ssid";
          cmd.Parameters.AddWithValue("$ssid", this.SelfServiceID);
          cmd.Parameters.AddWithValue("$userid", this.UserID);
          cmd.Parameters.AddWithValue("$hostname", this.Hostname);
          cmd.Parameters.AddWithValue("$cdn", this.ContainerDistinguishedName);
          cmd.Parameters.AddWithValue("$guid", this.GUID);
          cmd.Parameters.AddWithValue("$tenantid", this.TenantID);
          cmd.Parameters.AddWithValue("$options", (long)this.Options);
          DatabaseHelpers.AddNullableInt64(cmd.Parameters, "$authoriser", this.AuthoriserID);
          cmd.Parameters.AddWithValue("$expiry", DatabaseSettings.DateTimeToDBString(this.Expiry));

          return cmd.ExecuteNonQuery() > 0;
        }
      }
    }

    /// <summary>
    /// Delete
    /// </summary>
    /// <returns>
    /// True if deleted
    /// </returns>
    public bool Delete()
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // DELETE
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // This is a soft delete. The Deleted bit is ORed in so any other status bits survive.
          // LastUpdated is not touched, so DeletePending measures the grace period from the
          // entry's last save, not from this call.
          cmd.CommandText = "UPDATE SelfService SET Status = Status | $statdeleted WHERE SelfServiceID = $ssid";
          cmd.Parameters.AddWithValue("$ssid", this.SelfServiceID);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          return cmd.ExecuteNonQuery() > 0;
        }
      }
    }

    /// <summary>
    /// Delete records with Status Deleted and LastUpdated older than pendingPeriodDays
    /// </summary>
    /// <param name="pendingPeriodDays">
    /// Number of days a deleted record must be pending before being removed.
    /// Defaults to 30.
    /// </param>
    /// <returns>
    /// Number of records deleted
    /// </returns>
    public static int DeletePending(int pendingPeriodDays = 30)
    {
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // This is the only physical delete. It removes rows that have the Deleted bit set and
          // whose LastUpdated is before the cutoff. Rows with a NULL LastUpdated fail the
          // comparison and are never purged here.
          cmd.CommandText = "DELETE FROM SelfService WHERE (Status & $statdeleted) = $statdeleted AND LastUpdated < $cutoff";
          // With the default of 30 days, a run at noon UTC purges deleted rows last updated before
          // noon UTC thirty days earlier. A value of 0 purges every deleted row updated before
          // now. A negative value moves the cutoff into the future.
          DateTime cutoff = DateTime.UtcNow.AddDays(-pendingPeriodDays);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);
          cmd.Parameters.AddWithValue("$cutoff", DatabaseSettings.DateTimeToDBString(cutoff));

          return cmd.ExecuteNonQuery();
        }
      }
    }


    /// <summary>
    /// Determine whether a user is an authoriser
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <param name="computerGuid">
    /// Computer AD GUID. If present, assesses authorisation for this specific computer. Otherwise, whether the user is an authoriser generally
    /// </param>
    /// <returns>
    /// True if authoriser
    /// </returns>
    public static bool UserIsAuthoriser(long userId, string computerGuid = null)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The LEFT JOIN matches when AuthoriserID is a group that contains the user, as well as
          // when it is the user directly. A NULL $guid checks all computers. LIMIT 0,1 reduces the
          // query to an existence test.
          cmd.CommandText = "SELECT SelfServiceID FROM SelfService " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.AuthoriserID " +
            "WHERE ( $guid IS NULL OR SelfService.GUID = $guid ) AND ( SelfService.AuthoriserID = $userid OR UserGroup.UserID = $userid ) AND (SelfService.Status & $statdeleted) <> $statdeleted LIMIT 0,1";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$guid", computerGuid);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          // Expiry is not checked, so an expired entry that has not been soft-deleted still
          // counts.
          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return true;
            }
            return false;
          }
        }
      }
    }

    /// <summary>
    /// Returns true if the user can see the authorisation menu
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <returns>
    /// True if the user is an authoriser, or has self-service computers which require authorisation
    /// </returns>
    public static bool AuthorisationMenuVisible(long userId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Two separate UserGroup joins resolve group membership independently. One covers the
          // authoriser side; the other covers the requester side, where only RequiresAuthorisation
          // entries count.
          cmd.CommandText = "SELECT SelfServiceID FROM SelfService " +
            "LEFT JOIN UserGroup ugauth ON ugauth.GroupID = SelfService.AuthoriserID " +
            "LEFT JOIN UserGroup ugself ON ugself.GroupID = SelfService.UserID " +
            "WHERE ( ( SelfService.AuthoriserID = $userid OR ugauth.UserID = $userid ) OR ( " +
              "( SelfService.UserID = $userid OR ugself.UserID = $userid ) AND SelfService.Options = $reqauth " +
            ") ) AND (SelfService.Status & $statdeleted) <> $statdeleted LIMIT 0,1";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$reqauth", (long)SelfServiceOption.RequiresAuthorisation);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return true;
            }

            // User may have a self-service computer with authorisation (new in 3.3.36+. These think they have management rights but should only be able to deal with self service instances that require auth)  
            return SelfService.UserHasManagedBySelfServiceRightsWithAuthorisation(userId);
          }
        }
      }
    }

    /// <summary>
    /// Returns true if the user has a managed computer with self-service admin rights and authorisation
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <returns>
    /// True if the user has any self-service rights with authorisation
    /// </returns>
    public static bool UserHasManagedBySelfServiceRightsWithAuthorisation(long userId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        using (SQLiteCommand cmda = new SQLiteCommand(connection))
        {
          // The join lets a group's setting count for its members. The value bound to $sswithauth
          // is tested as a mask: every bit in it must be set in User.Settings.
          cmda.CommandText = "SELECT User.UserID FROM User LEFT JOIN UserGroup ugself ON ugself.GroupID = User.UserID WHERE ( User.UserID = $userid OR ugself.UserID = $userid ) AND (User.Settings & $sswithauth) = $sswithauth LIMIT 0,1";
          cmda.Parameters.AddWithValue("$userid", userId);
          cmda.Parameters.AddWithValue("$sswithauth", 1024);
          using (SQLiteDataReader readera = cmda.ExecuteReader())
          {
            if (readera.Read())
            {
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
    /// Determines whether a user can authorise a computer on behalf of another user
    /// </summary>
    /// <param name="authoriserUserId">
    /// Authoriser user ID
    /// </param>
    /// <param name="clientUserId">
    /// Client user ID
    /// </param>
    /// <returns>
    /// TRUE if the authoriser has authorisation rights to the client
    /// </returns>
    public static bool UserIsAuthoriserToUser(long authoriserUserId, long clientUserId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Both sides allow either a direct match or group membership, and the two conditions
          // must hold on the same entry. An authoriser of one user's entry has no rights over a
          // different user through this query.
          cmd.CommandText = "SELECT SelfServiceID FROM SelfService LEFT JOIN UserGroup AS authGroup ON authGroup.GroupID = SelfService.AuthoriserID LEFT JOIN UserGroup AS clientGroup ON clientGroup.GroupID = SelfService.UserID WHERE ( SelfService.UserID = $clientid OR clientGroup.UserID = $clientid ) AND ( SelfService.AuthoriserID = $authid OR authGroup.UserID = $authid ) AND (SelfService.Status & $statdeleted) <> $statdeleted LIMIT 0,1";
          cmd.Parameters.AddWithValue("$authid", authoriserUserId);
          cmd.Parameters.AddWithValue("$clientid", clientUserId);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return true;
            }
            return false;
          }
        }
      }
    }


    /// <summary>
    /// Get count of all self service computers for user
    /// </summary>
    /// <param name="userId">
    /// UserID
    /// </param>
    /// <param name="includeExpired">
    /// Whether to include expired self-service rights
    /// </param>
    /// <returns>
    /// The relevant count of self-service computers to which the user has access
    /// </returns>
    public static long Count(long userId, bool includeExpired = false)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // DISTINCT is needed because the group join repeats an entry once for each matching
          // member row. Managed-by placeholder rows are not counted. Expiry is compared with the
          // current UTC time from SQLite.
          cmd.CommandText = "SELECT COUNT(DISTINCT SelfServiceID) AS sscount FROM SelfService " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.UserID " +
            "WHERE ( SelfService.UserID = $userid OR UserGroup.UserID = $userid ) AND SelfService.Hostname <> $placeholder AND ( $incExpired = 1 OR SelfService.Expiry IS NULL OR SelfService.Expiry > DATETIME('NOW') ) AND (SelfService.Status & $statdeleted) <> $statdeleted ";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$placeholder", MANAGED_BY_DUMMY_GUID);
          cmd.Parameters.AddWithValue("$incExpired", includeExpired ? 1 : 0);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return DatabaseHelpers.SafeGetInt64(reader, 0);
            }
            return 0;
          }
        }
      }
    }

    /// <summary>
    /// Delete all self service computers for user
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <returns>
    /// True if deleted
    /// </returns>
    public static bool DeleteForUser(long userId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // DELETE
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Only entries owned directly by userId are marked. Entries held through a group that
          // the user belongs to are left alone.
          cmd.CommandText = "UPDATE SelfService SET Status = Status | $statdeleted WHERE UserID = $userid";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          return cmd.ExecuteNonQuery() > 0;
        }
      }
    }

    /// <summary>
    /// Delete a specific self service computer for user
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <param name="hostname">
    /// Hostname
    /// </param>
    /// <returns>
    /// True if deleted
    /// </returns>
    public static bool Delete(long userId, string hostname)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // DELETE
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The match is on Hostname, not GUID, so every entry this user has for that hostname is
          // marked.
          cmd.CommandText = "UPDATE SelfService SET Status = Status | $statdeleted WHERE UserID = $userid AND Hostname = $hostname";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$hostname", hostname);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          return cmd.ExecuteNonQuery() > 0;
        }
      }
    }

    /// <summary>
    /// Delete expired self service computers
    /// </summary>
    /// <returns>
    /// The number of records deleted
    /// </returns>
    public static int DeleteExpired()
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // DELETE
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Rows that are already deleted also match. The returned count can therefore include
          // rows that were flagged before this call.
          cmd.CommandText = "UPDATE SelfService SET Status = Status | $statdeleted WHERE Expiry IS NOT NULL AND Expiry < DATETIME('now')";
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          return cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Get self service computers
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <param name="options">
    /// Using the GetSelfServiceComputerOptions enum, defining which options to include in the request. By default, AD computers are included but expired entries are not.
    /// </param>
    /// <returns>
    /// Self service computer
    /// </returns>
    public static IReadOnlyList<SelfService> GetSelfServiceComputersForUser(long userId, GetSelfServiceComputerOptions options = GetSelfServiceComputerOptions.IncludeADComputers)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The container filters interact. Clearing IncludeADComputers keeps only rows with the
          // Entra placeholder container. Clearing IncludeEntraNamedDevices drops those rows.
          // Clearing both returns an empty list. The default returns AD rows only. UserID is not
          // selected, so each result is given the requested userId even when the row belongs to a
          // group.
          cmd.CommandText = "SELECT DISTINCT SelfServiceID, Hostname, ContainerDistinguishedName, GUID, TenantID, Options, AuthoriserID, Expiry FROM SelfService " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.UserID " +
            "WHERE ( SelfService.UserID = $userid OR UserGroup.UserID = $userid ) AND SelfService.Hostname <> $managedByPlaceholder AND ( $includeExpired = 1 OR SelfService.Expiry IS NULL OR SelfService.Expiry > DATETIME('NOW') ) AND ( $includeAD = 1 OR SelfService.ContainerDistinguishedName = $entraDevicePlaceholder ) AND ( $includeEntraNamed = 1 OR SelfService.ContainerDistinguishedName <> $entraDevicePlaceholder ) AND(SelfService.Status & $statdeleted) <> $statdeleted ORDER BY Hostname";

          // Set bitwise options
          bool inclAD = (options & GetSelfServiceComputerOptions.IncludeADComputers) == GetSelfServiceComputerOptions.IncludeADComputers;
          bool inclExp = (options & GetSelfServiceComputerOptions.IncludeExpired) == GetSelfServiceComputerOptions.IncludeExpired;
          bool inclEntra = (options & GetSelfServiceComputerOptions.IncludeEntraNamedDevices) == GetSelfServiceComputerOptions.IncludeEntraNamedDevices;

          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$managedByPlaceholder", MANAGED_BY_DUMMY_GUID);
          cmd.Parameters.AddWithValue("$entraDevicePlaceholder", ENTRA_SS_DEVICE_DUMMY_GUID);
          cmd.Parameters.AddWithValue("$includeAD", inclAD);
          cmd.Parameters.AddWithValue("$includeExpired", inclExp);
          cmd.Parameters.AddWithValue("$includeEntraNamed", inclEntra);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            List<SelfService> selfServiceComputers = new List<SelfService>();
            // Loop result set
            while (reader.Read())
            {
              SelfService ssComputer = new SelfService()
              {
                SelfServiceID = DatabaseHelpers.SafeGetInt64(reader, 0),
                UserID = userId,
                Hostname = DatabaseHelpers.SafeGetString(reader, 1),
                ContainerDistinguishedName = DatabaseHelpers.SafeGetString(reader, 2),
                GUID = DatabaseHelpers.SafeGetString(reader, 3),
                TenantID = DatabaseHelpers.SafeGetInt64(reader, 4),
                Options = (SelfServiceOption)DatabaseHelpers.SafeGetInt64(reader, 5),
                AuthoriserID = DatabaseHelpers.SafeGetInt64(reader, 6),
                Expiry = DatabaseHelpers.SafeGetDateTime(reader, 7)
              };
              selfServiceComputers.Add(ssComputer);
            }

            return selfServiceComputers;
          }
        }
      }
    }

    /// <summary>
    /// Get the (first) authorizer assigned to a self-service user
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <returns>
    /// Authoriser ID
    /// </returns>
    public static long GetAuthorisorForSelfServiceUser(long userId)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // Group membership counts here too. With LIMIT 1 and no ORDER BY, the authoriser
          // returned when several differ is whichever row SQLite yields first. Expiry is ignored,
          // and 0 is returned when there is no row.
          cmd.CommandText = "SELECT DISTINCT AuthoriserID FROM SelfService " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.UserID " +
            "WHERE ( SelfService.UserID = $userid OR UserGroup.UserID = $userid ) AND (SelfService.Status & $statdeleted) <> $statdeleted LIMIT 0,1";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              return DatabaseHelpers.SafeGetInt64(reader, 0);
            }
            return 0;
          }
        }
      }
    }

    /// <summary>
    /// Get self service computers
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <param name="guid">
    /// GUID
    /// </param>
    /// <param name="containerDistinguishedName">
    /// Container distinguished name
    /// </param>
    /// <param name="includeExpired">
    /// Include expired. Defaults to false, meaning that expired entries are ignored.
    /// </param>
    /// <returns>
    /// Self service computer
    /// </returns>
    public static SelfService GetSelfServiceComputerForUser(long userId, string guid, string containerDistinguishedName, bool includeExpired = false)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // GUID and container DN must both match. Expiry and LastUpdated are not selected, so
          // they are left null on the returned object.
          cmd.CommandText = "SELECT DISTINCT SelfServiceID, Hostname, ContainerDistinguishedName, GUID, TenantID, Options, AuthoriserID FROM SelfService " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.UserID " +
            "WHERE ( SelfService.UserID = $userid OR UserGroup.UserID = $userid ) AND GUID = $guid AND ContainerDistinguishedName = $containerdn AND ( $incExpired = 1 OR SelfService.Expiry IS NULL OR SelfService.Expiry > DATETIME('NOW') ) AND (SelfService.Status & $statdeleted) <> $statdeleted LIMIT 0,1";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$guid", guid);
          cmd.Parameters.AddWithValue("$containerdn", containerDistinguishedName);
          cmd.Parameters.AddWithValue("$incExpired", includeExpired ? 1 : 0);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              SelfService ssComputer = new SelfService()
              {
                SelfServiceID = DatabaseHelpers.SafeGetInt64(reader, 0),
                UserID = userId,
                Hostname = DatabaseHelpers.SafeGetString(reader, 1),
                ContainerDistinguishedName = DatabaseHelpers.SafeGetString(reader, 2),
                GUID = DatabaseHelpers.SafeGetString(reader, 3),
                TenantID = DatabaseHelpers.SafeGetInt64(reader, 4),
                Options = (SelfServiceOption)DatabaseHelpers.SafeGetInt64(reader, 5),
                AuthoriserID = DatabaseHelpers.SafeGetInt64(reader, 6)
              };
              return ssComputer;
            }
            return null;
          }
        }
      }
    }

    /// <summary>
    /// Get self service computers on the containerGUID or where the GUID is "entra-self-service-device-placeholder-record"
    /// </summary>
    /// <param name="userId">
    /// User ID
    /// </param>
    /// <param name="guid">
    /// GUID
    /// </param>
    /// <param name="containerGuid">
    /// Container GUID
    /// </param>
    /// <param name="includeExpired">
    /// Include expired. Defaults to false, meaning that expired entries are ignored.
    /// </param>
    /// <returns>
    /// Self service computer
    /// </returns>
    public static SelfService GetSelfServiceComputerForUserWithContainerGUID(long userId, string guid, string containerGuid, bool includeExpired = false)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // When the container GUID equals the Entra placeholder, the ADContainer match is
          // skipped. ORDER BY Options ASC picks the least restrictive entry when the user has
          // several: None (0) comes before RequiresAuthorisation (1) and RequiresJustification
          // (2).
          cmd.CommandText = "SELECT DISTINCT SelfService.SelfServiceID, SelfService.Hostname, SelfService.ContainerDistinguishedName, SelfService.GUID, SelfService.TenantID, SelfService.Options, SelfService.AuthoriserID " +
            "FROM SelfService LEFT JOIN ADContainer ON ADContainer.DistinguishedName = SelfService.ContainerDistinguishedName " +
            "LEFT JOIN UserGroup ON UserGroup.GroupID = SelfService.UserID WHERE ( SelfService.UserID = $userid OR UserGroup.UserID = $userid ) AND SelfService.GUID = $guid AND ( $containerguid = $entracdnplaceholder OR ADContainer.GUID = $containerguid )AND ( $incExpired = 1 OR SelfService.Expiry IS NULL OR SelfService.Expiry > DATETIME('NOW') ) AND (SelfService.Status & $statdeleted) <> $statdeleted ORDER BY SelfService.Options ASC LIMIT 0,1";
          cmd.Parameters.AddWithValue("$userid", userId);
          cmd.Parameters.AddWithValue("$guid", guid);
          cmd.Parameters.AddWithValue("$containerguid", containerGuid);
          cmd.Parameters.AddWithValue("$entracdnplaceholder", ENTRA_SS_DEVICE_DUMMY_GUID);
          cmd.Parameters.AddWithValue("$incExpired", includeExpired ? 1 : 0);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            if (reader.Read())
            {
              SelfService ssComputer = new SelfService()
              {
                SelfServiceID = DatabaseHelpers.SafeGetInt64(reader, 0),
                UserID = userId,
                Hostname = DatabaseHelpers.SafeGetString(reader, 1),
                ContainerDistinguishedName = DatabaseHelpers.SafeGetString(reader, 2),
                GUID = DatabaseHelpers.SafeGetString(reader, 3),
                TenantID = DatabaseHelpers.SafeGetInt64(reader, 4),
                Options = (SelfServiceOption)DatabaseHelpers.SafeGetInt64(reader, 5),
                AuthoriserID = DatabaseHelpers.SafeGetInt64(reader, 6)
              };
              return ssComputer;
            }
            return null;
          }
        }
      }
    }

    /// <summary>
    /// SelfService extends with user (for Admin console management)
    /// </summary>
    public class SelfServiceWithUser : SelfService
    {
      /// <summary>
      /// Domain
      /// </summary>
      public string Domain { get; set; }
      /// <summary>
      /// Username
      /// </summary>
      public string Username { get; set; }
      /// <summary>
      /// User Settings
      /// </summary>
      public ActiveDirectory.User.UserSetting UserSettings { get; set; }
    }

    /// <summary>
    /// Get all self service users for admin
    /// </summary>
    /// <param name="includeExpired">
    /// Whether to include expired
    /// </param>
    /// <param name="includedDeleted">
    /// Whether to include deleted
    /// </param>
    /// <returns>
    /// List of self service users for admin
    /// </returns>
    public static IReadOnlyList<SelfService.SelfServiceWithUser> GetSelfServiceUsers(bool includeExpired = false, bool includedDeleted = false)
    {
      // Obtain connection
      using (SQLiteConnection connection = DatabaseSettings.GetConnection())
      {
        // Get
        using (SQLiteCommand cmd = new SQLiteCommand(connection))
        {
          // The LEFT JOIN keeps entries whose user row is missing; their Domain, Username and
          // Settings come back empty. No group expansion is done here, so group-owned entries are
          // listed under the group's own User row.
          cmd.CommandText = "SELECT DISTINCT SelfServiceID, SelfService.UserID, User.Domain, User.Username, User.Settings, SelfService.Hostname, SelfService.ContainerDistinguishedName, SelfService.GUID, SelfService.TenantID, SelfService.Options, SelfService.AuthoriserID, SelfService.LastUpdated, SelfService.Status " +
            "FROM SelfService LEFT JOIN User ON User.UserID = SelfService.UserID " +
            "WHERE ( $incExpired = 1 OR SelfService.Expiry IS NULL OR SelfService.Expiry > DATETIME('NOW') ) AND ( $incDeleted = 1 OR (SelfService.Status & $statdeleted) <> $statdeleted ) " +
            "ORDER BY Domain, Username, Hostname";
          cmd.Parameters.AddWithValue("$incExpired", includeExpired ? 1 : 0);
          cmd.Parameters.AddWithValue("$incDeleted", includedDeleted ? 1 : 0);
          cmd.Parameters.AddWithValue("$statdeleted", (long)SelfService.SelfServiceStatus.Deleted);

          using (SQLiteDataReader reader = cmd.ExecuteReader())
          {
            List<SelfService.SelfServiceWithUser> selfServiceComputers = new List<SelfServiceWithUser>();
            // Loop result set
            while (reader.Read())
            {
              SelfService.SelfServiceWithUser ssComputer = new SelfService.SelfServiceWithUser()
              {
                SelfServiceID = DatabaseHelpers.SafeGetInt64(reader, 0),
                UserID = DatabaseHelpers.SafeGetInt64(reader, 1),
                Domain = DatabaseHelpers.SafeGetString(reader, 2),
                Username = DatabaseHelpers.SafeGetString(reader, 3),
                UserSettings = (ActiveDirectory.User.UserSetting)DatabaseHelpers.SafeGetInt64(reader, 4),
                Hostname = DatabaseHelpers.SafeGetString(reader, 5),
                ContainerDistinguishedName = DatabaseHelpers.SafeGetString(reader, 6),
                GUID = DatabaseHelpers.SafeGetString(reader, 7),
                TenantID = DatabaseHelpers.SafeGetInt64(reader, 8),
                Options = (SelfService.SelfServiceOption)DatabaseHelpers.SafeGetInt64(reader, 9),
                AuthoriserID = DatabaseHelpers.SafeGetInt64(reader, 10),
                LastUpdated = DatabaseHelpers.SafeGetDateTime(reader, 11),
                Status = (SelfService.SelfServiceStatus)DatabaseHelpers.SafeGetInt64(reader, 12)
              };
              selfServiceComputers.Add(ssComputer);
            }

            // Returns an empty list, never null, when nothing matches.
            return selfServiceComputers;
          }
        }
      }
    }
  }
}
