/*
 * Maps one SQLite table, User, that holds both directory accounts and groups. The IsGroup bit of
 * Settings tells the two apart, and AddedFromGroup marks accounts present only through a group.
 * CreateTable builds the schema whole, while UpdateTable brings an older table up one version step
 * at a time. Nearly every method opens its own connection through DatabaseSettings.GetConnection;
 * UpdateUserDetails and one All overload instead run on the caller's connection and transaction.
 * Methods returning User objects fill them through ReadRow, except the group records built by
 * FindGroupUser, and group memberships and container rights come from joins with UserGroup and
 * UserContainer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.Links;
using zentenix.lapsui.db.LAPSDB.Security;
using zentenix.log;
using zentenix.system.ExtensionMethods;
using System.Data.Common;
using System.Data.SQLite;

namespace zentenix.lapsui.db.LAPSDB.ActiveDirectory
{
    /// <summary>
    /// UpdateTable's last step handles tables below version 9, the same number as the first
    /// argument here.
    /// </summary>
    [DatabaseAttr(9, 1)]
    public class User: IDatabaseTable, IDatabaseCommon
    {
        /// <summary>
        /// Settings is stored as an INTEGER, and each bit is tested with (Settings &amp; bit) = bit
        /// in both C# and SQL. The value 16 has no name. Many members below are aliases of the same
        /// values, so converting a value to text may give any one of its names.
        /// </summary>
        [Flags]
        public enum UserSetting : int
        {
            None = 0,
            /// <summary>
            /// Set on rows that stand for directory groups. Queries include or exclude group rows
            /// by testing this bit.
            /// </summary>
            IsGroup = 1,
            ViewHistory = 2,
            /// <summary>
            /// Rows with neither this bit nor IsGroup are what the queries call explicit users.
            /// Rows with this bit but without IsGroup are the implicit ones.
            /// </summary>
            AddedFromGroup = 4,
            EditSettings = 8,
            RememberLastContainer = 32,
            SelfServiceManagedBy = 64,
            EditSelfService = 128,
            AllowExpiryTime = 256,
            /// <summary>
            /// SetTwoFactorKey sets this bit in the stored row and ClearTwoFactorKey removes it
            /// there.
            /// </summary>
            TwoFactorConfigured = 512,
            SelfServiceManagedByWithAuth = 1024,
            PatchNotificationMajor = 2048,
            PatchNotificationMinor = 4096,
            /// <summary>
            /// SetPatchNotificationPending raises this bit for subscribed users, and
            /// ClearPendingPatchNotification removes it. IsPatchNotificationPending reads it from
            /// the database, not from Settings.
            /// </summary>
            PatchNotificationPending = 8192,
            DisallowBrowsing = 16384,
            BypassAccountExpiredChecks = 32768,
            SelfServiceManagedByJustification = 65536,
            UILightMode = 131072,
            UIDarkMode = 262144,
            UIHighContrastMode = 524288,
            /// <summary>
            /// From here on values are written in hex. 0x100000 is 1048576, the bit after
            /// UIHighContrastMode (524288).
            /// </summary>
            ViewReports = 0x100000,
            ViewPasswordHistoryOfDeletedComputers = 0x200000,
            SelfServiceEntraOwned = 0x00400000,
            SelfServiceEntraOwnedWithAuth = 0x00800000,
            SelfServiceEntraOwnedWithJustification = 0x01000000,
            /// <summary>
            /// The All overload that runs inside a transaction leaves rows with this bit out when
            /// onlyActive is true.
            /// </summary>
            EntraUser = 0x02000000,
            AllPasswordRequestsRequireAuthorization = 0x04000000, // tested by zentenix.lapsui.service's password history page; nothing sets it
            /// <summary>
            /// Default is RememberLastContainer (32) alone.
            /// </summary>
            Default = RememberLastContainer,
            /// <summary>
            /// Administrator combines 8, 2 and 1048576 into 1048586. UserIsAdmin, CanBrowse,
            /// CanRunComputerTasks and CanManagedContainerPermissions test only the 8 bit, so a row
            /// with just 8 already passes them.
            /// </summary>
            Administrator = EditSettings | ViewHistory | ViewReports,
            DEVICES_OWNER_EXPLICIT = SelfServiceEntraOwnedWithAuth, DEVICES_OWNER_COMPUTEROBJECTS = SelfServiceEntraOwnedWithJustification, // zentenix.lapsui.entra's spellings
            /// <summary>
            /// Aliases add no new bits; each one equals a bit or a combination above. For example,
            /// ManageSettings and IsAdmin are both 8, so testing either one tests EditSettings.
            /// </summary>
            ManageSettings = EditSettings, SelfService = EditSelfService, ManageSelfService = EditSelfService, DisableBrowsing = DisallowBrowsing, LDAPSearchDisabled = DisallowBrowsing, // zentenix.lapsui.service's spellings
            AllowViewDeleted = ViewPasswordHistoryOfDeletedComputers, AllowExpireDateTime = AllowExpiryTime, ExpirePWDTs = AllowExpiryTime, AllowExpired = BypassAccountExpiredChecks,
            UIModeLight = UILightMode, UIModeDark = UIDarkMode, UIModeHighContrast = UIHighContrastMode, RememberContainer = RememberLastContainer, SearchPrior = Default,
            NotificationsMinor = PatchNotificationMinor, NotificationsMajor = PatchNotificationMajor, ReportAccess = ViewReports, History = ViewHistory,
            IsAdministrator = Administrator, GroupMembersAreAdmins = IsGroup, SelfServiceValidateJust = SelfServiceManagedByJustification, SelfServiceValidateAuth = SelfServiceManagedByWithAuth,
            SelfServiceValidateEntraOwnedJust = SelfServiceEntraOwnedWithJustification, SelfServiceValidateEntraOwnedAuth = SelfServiceEntraOwnedWithAuth,
            /// <summary>
            /// SecurityAdministrator and Administration equal the 1048586 combination, so a test of
            /// (Settings &amp; SecurityAdministrator) == SecurityAdministrator needs all three
            /// bits.
            /// </summary>
            SecurityAdministrator = Administrator, Administration = Administrator, // zentenix.lapsui.service JSON spellings
            CanEditSettings = EditSettings, ModifyADSettings = EditSettings, Settings = EditSettings, SettingsHost = EditSettings, ViewSettings = EditSettings, Configuration = EditSettings, SelfService_Is_On = EditSettings, // zentenix.lapsui.service Ajax/Settings spellings
            CanManageSelfService = EditSelfService, CanEditSelfService = EditSelfService, N_SelfService = EditSelfService, CanViewHistory = ViewHistory, CanViewReports = ViewReports, REPORT = ViewReports, Admin = Administrator, GROUP = IsGroup,
            CanBypassExpiredAccount = BypassAccountExpiredChecks, NoADBrowse = DisallowBrowsing, AccessViewDeleted = ViewPasswordHistoryOfDeletedComputers, UseExpiryDateTime = AllowExpiryTime, IsSelfServiceAccount = SelfServiceManagedBy,
            N_SelfServiceManagedByComputers = SelfServiceManagedBy, SelfServiceManagedByAuth = SelfServiceManagedByWithAuth, N_SelfServiceEntraOwnedComputers = SelfServiceEntraOwned, SelfServiceEntraOwnedAuth = SelfServiceEntraOwnedWithAuth, SelfServiceEntraOwnedJustification = SelfServiceEntraOwnedWithJustification,
            AdminAccount = EditSettings, SystemAdministrator = EditSettings, AURole_SuperAdministrator = EditSettings, AdminPanelVisible = EditSettings, IsAdmin = EditSettings, Super = EditSettings, // zentenix.lapsui.service Ajax spellings
            PermittedSelectionsOnly = EditSettings, ShowAllComputersInContainer = EditSettings, ReadBitlockerRecoveryKeys = EditSettings, AuditAdmin = EditSettings, Reporting = ViewReports, AuditUser = ViewReports,
            ViewHistorical = ViewHistory, SetupComplete = ViewHistory, ViewPasswordHistory = ViewHistory, RestoreLastContainer = RememberLastContainer, ExpireLAPS = AllowExpiryTime,
            LocalAdminAccessToOwnedDevices = SelfServiceManagedBy, WindowsLAPSEntraSelfService = SelfServiceEntraOwned, OpenLastContainer = RememberLastContainer, DisableDefaultContainerMostRecent = DisallowBrowsing,
            /// <summary>
            /// Inherited lists the bits a group may pass on to a member. It leaves out IsGroup,
            /// AddedFromGroup, RememberLastContainer, TwoFactorConfigured, the patch notification
            /// bits, the UI mode bits, EntraUser and AllPasswordRequestsRequireAuthorization.
            /// InheritSettings therefore never copies those bits and
            /// ReinitialiseInheritedPermissions never clears them.
            /// </summary>
            Inherited = ViewHistory | EditSettings | SelfServiceManagedBy | EditSelfService | AllowExpiryTime | SelfServiceManagedByWithAuth | DisallowBrowsing | BypassAccountExpiredChecks | SelfServiceManagedByJustification | ViewReports | ViewPasswordHistoryOfDeletedComputers | SelfServiceEntraOwned | SelfServiceEntraOwnedWithAuth | SelfServiceEntraOwnedWithJustification
        }

        // a subclass with group membership obviously doesn't make sense for a group
        public class UserWithGroups: User
        {
            /// <summary>
            /// Filled by FindGroupUser with one partial User per membership, holding only ID, name,
            /// domain, GUID, DN and Settings.
            /// </summary>
            public IReadOnlyList<User> Groups { get; set; }
        }

        public class UserWithPermissions : User
        {
            public ContainerPermission Permissions { get; set; }
        }

        /// <summary>
        /// 0 means the object has no row yet. Insert switches to Update only for positive IDs, and
        /// Update, UpdateSettings and UpdateUserDetails throw on 0.
        /// </summary>
        public long UserID { get; set; } = 0;
        public string Username { get; set; } = null;
        public string DisplayName { get; set; } = null;
        public string Domain { get; set; } = null;
        public string Email { get; set; } = null;
        public string GUID { get; set; } = null;
        public string DistinguishedName { get; set; } = null;
        public string ObjectID { get; set; } = null;
        /// <summary>
        /// Changes to this property reach the database only through Insert, Update or
        /// UpdateSettings. The bit helpers below change either memory or the stored row, never
        /// both.
        /// </summary>
        public UserSetting Settings { get; set; } = UserSetting.None;
        /// <summary>
        /// The initial value stays in memory only, because Insert stores SQLite's DATETIME('now')
        /// instead.
        /// </summary>
        public DateTime Created { get; set; } = DateTime.UtcNow;
        public DateTime? LastLogin { get; set; } = null;
        public string LastIPAddress { get; set; } = null;
        /// <summary>
        /// Holds the raw key bytes. They are stored as base64 text through AddByteArrayAsBase64 and
        /// decoded by SafeGetBase64 when read.
        /// </summary>
        public byte[] TwoFactorKey { get; set; } = null;
        /// <summary>
        /// These three have private setters and change only when ReadRow reads a row.
        /// SetTwoFactorKey writes the row from its own arguments and leaves these properties as
        /// they are.
        /// </summary>
        public int TwoFactorAlgorithm { get; private set; }
        public int TwofactorDigits { get; private set; } = 6;
        public int TwoFactorPeriod { get; private set; } = 30;
        /// <summary>
        /// Stored in a column declared as a foreign key to ADContainer with ON DELETE SET NULL.
        /// </summary>
        public long LastContainerID { get; set; } = 0;
        public string LanguageCode { get; set; } = null;
        public string SafeDomain
        {
            // Domain passed through the HTMLEncode extension, for placing in HTML output.
            get { return Domain.HTMLEncode(); }
        }
        public string SafeUsername
        {
            get { return Username.HTMLEncode(); }
        }

        //common table methods
        public void CreateTable(SQLiteConnection connection)
        {
            using (var cmd = new SQLiteCommand(connection))
            {
                // The statement already holds every column and the index that UpdateTable adds
                // step by step, so a new table starts at the latest layout and needs no migration.
                // GUID is unique on its own, and Domain plus Username is unique as a pair;
                // Insert's upsert and userOrGuidExists rely on both keys.
                cmd.CommandText = "CREATE TABLE IF NOT EXISTS User " +
                    "(UserID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "Username VARCHAR(1000) NOT NULL, " +
                    "Domain VARCHAR(1000) NOT NULL, " +
                    "DisplayName VARCHAR(1000) NULL, " +
                    "Email VARCHAR(1000) NULL, " +
                    "GUID VARCHAR(50) NOT NULL UNIQUE, " +
                    "ObjectID VARCHAR(50) NULL, " +
                    "DistinguishedName VARCHAR(1000) NULL, " +
                    "Settings INTEGER NOT NULL, " +
                    "Created DATETIME NOT NULL, " +
                    "LastLogin DATETIME NULL, " +
                    "LastIPAddr VARCHAR(64) NULL, " +
                    "TwoFactorKey VARCHAR(100) NULL, " +
                    "TwoFactorAlgo INTEGER NOT NULL DEFAULT(0), " +
                    "TwoFactorDigits INTEGER NOT NULL DEFAULT(6), " +
                    "TwoFactorPeriod INTEGER NOT NULL DEFAULT(30), " +
                    "LastContainerID INTEGER NULL, " +
                    "LanguageCode VARCHAR(10) NULL, " +
                    "FOREIGN KEY (LastContainerID) REFERENCES ADContainer (ContainerID) ON DELETE SET NULL, " +
                    "UNIQUE(Domain, Username) " +
                    "); " +
                    "CREATE INDEX idx_user_lastcontainerid ON User(LastContainerID); ";
                cmd.ExecuteNonQuery();
            }
        }

        public void UpdateTable(SQLiteConnection connection, long currentVersion, long newVersion)
        {
            // The steps are cumulative and run in ascending order. A table at version 5 gets
            // DisplayName (6), the LastContainerID index (7), the three two-factor columns (8) and
            // ObjectID (9).
            if (currentVersion < 2)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD TwoFactorKey VARCHAR(100) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 3)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD LastContainerID INTEGER NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 4)
            {
                using (var cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD LanguageCode VARCHAR(10) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 5)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD LastIPAddr VARCHAR(64) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 6)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD DisplayName VARCHAR(1000) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 7)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // This step only creates the index; the LastContainerID column it covers was
                    // added in step 3.
                    cmd.CommandText = "CREATE INDEX idx_user_lastcontainerid ON User(LastContainerID);";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 8)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // SQLite only allows adding a NOT NULL column when a default is given, and
                    // existing rows take that default. Every current user therefore gets algorithm
                    // 0, 6 digits and period 30.
                    cmd.CommandText = "ALTER TABLE User ADD TwoFactorAlgo INTEGER NOT NULL DEFAULT(0);";
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD TwoFactorDigits INTEGER NOT NULL DEFAULT(6);";
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    cmd.CommandText = "ALTER TABLE User ADD TwoFactorPeriod INTEGER NOT NULL DEFAULT(30)";
                    cmd.ExecuteNonQuery();
                }
            }
            if (currentVersion < 9)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(connection))
                {
                    // ObjectID is added as nullable, so rows from before version 9 keep NULL until
                    // Insert or UpdateObjectId sets it.
                    cmd.CommandText = "ALTER TABLE User ADD ObjectID VARCHAR(50) NULL";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        //methods
        public bool UserIsAdmin()
        {
            //test for "Edit Settings" permission
            return (Settings & UserSetting.EditSettings) == UserSetting.EditSettings;
        }

        /// <summary>
        /// The queries select different subsets of the columns, so only the columns every query
        /// selects are required; a column left out reads as null or 0.
        /// </summary>
        private void ReadRow(SQLiteDataReaderEx reader)
        {
            UserID = reader.SafeGetInt32("UserID");
            Username = reader.SafeGetString("Username");
            Domain = reader.SafeGetString("Domain");
            DisplayName = reader.SafeGetString("DisplayName", false);
            Email = reader.SafeGetString("Email", false);
            GUID = reader.SafeGetString("GUID");
            ObjectID = reader.SafeGetString("ObjectID", false);
            DistinguishedName = reader.SafeGetString("DistinguishedName");
            // Settings is read as a 64-bit integer and cast straight to UserSetting, so bits
            // without a name survive a read followed by a write.
            Settings = (UserSetting)reader.SafeGetInt64("Settings", false);
            // Created and LastLogin are read as strings and converted by DatabaseSettings.
            Created = DatabaseSettings.DBStringToDateTime(reader.SafeGetString("Created", false));
            LastLogin = DatabaseSettings.DBStringToDateTimeNull(reader.SafeGetString("LastLogin", false));
            LastIPAddress = reader.SafeGetString("LastIPAddr", false);
            // The stored base64 text of the two-factor key is decoded back into bytes.
            TwoFactorKey = reader.SafeGetBase64("TwoFactorKey", false);
            TwoFactorAlgorithm = reader.SafeGetInt32("TwoFactorAlgo", false);
            TwofactorDigits = reader.SafeGetInt32("TwoFactorDigits", false);
            TwoFactorPeriod = reader.SafeGetInt32("TwoFactorPeriod", false);
            LastContainerID = reader.SafeGetInt64("LastContainerID", false);
            LanguageCode = reader.SafeGetString("LanguageCode", false);
        }

        /// <summary>
        /// Removes implicit permissions from this user, leaving the original settings.
        /// </summary>
        /// <returns><c>true</c>, if changes were required, <c>false</c> otherwise.</returns>
        public bool ReinitialiseInheritedPermissions()
        {
            bool changed = false;

            // The mask keeps every bit outside Inherited. Settings 34 (ViewHistory 2 plus
            // RememberLastContainer 32) becomes 32 and reports a change, while Settings 32 alone
            // is left as is and gives false.
            const UserSetting RegularSettings = ~UserSetting.Inherited;
            // Every Inherited bit is cleared, whether it came from a group or was granted to the
            // user directly.
            if ((Settings & RegularSettings) != Settings)
            {
                Settings &= RegularSettings;
                changed = true;
            }

            // self-service managed-by with authentication requires that managed-by is set, so clear if this is the case
            if ((Settings & UserSetting.SelfServiceManagedByWithAuth) == UserSetting.SelfServiceManagedByWithAuth && (Settings & UserSetting.SelfServiceManagedByJustification) == UserSetting.SelfServiceManagedByJustification)
            {
                Settings &= ~UserSetting.SelfServiceManagedByJustification;
            }

            return changed;
        }

        /// <summary>
        /// Inherits the permissions from a group for this user. Note - this does not result in an update occurring.
        /// </summary>
        /// <returns><c>true</c>, if changes were made, <c>false</c> otherwise.</returns>
        /// <param name="inheritSettings">Settings object containing permissions to add/inherit</param>
        public bool InheritSettings(UserSetting inheritSettings)
        {
            bool changed = false;

            // apply allowed permissions to our settings from the provided inheritSettings
            UserSetting matchingSettings = inheritSettings & UserSetting.Inherited;
            // Only Inherited bits are taken, so IsGroup on a group row never reaches the member.
            // For example, Settings 32 with inheritSettings 9 (IsGroup 1 plus EditSettings 8)
            // gives matching 8; 8 | 32 = 40 differs from 32, so Settings becomes 40 and true is
            // returned. Inheriting only bits the user already has returns false.
            if ((matchingSettings | Settings) != Settings)
            {
                Settings |= matchingSettings;
                changed = true;
            }

            // self-service managed-by with authentication requires that managed-by is set, so clear if this is the case
            if ((Settings & UserSetting.SelfServiceManagedByWithAuth) == UserSetting.SelfServiceManagedByWithAuth && (Settings & UserSetting.SelfServiceManagedByJustification) == UserSetting.SelfServiceManagedByJustification)
            {
                // With 1024 and 65536 both set, the authentication bit is kept, so Settings 1024 |
                // 65536 | 32 ends as 1056.
                Settings &= ~UserSetting.SelfServiceManagedByJustification;
            }

            return changed;
        }

        /// <summary>
        /// Load the user from the database by ID, returning true if the user exists
        /// </summary>
        public bool LoadByID(long userId)
        {
            // Each call opens its own connection from DatabaseSettings and disposes it before
            // returning.
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // This is the only query that selects TwoFactorAlgo, TwoFactorDigits and
                    // TwoFactorPeriod, so those properties are read from a row only on this path.
                    cmd.CommandText = "SELECT UserID, Username, Domain, DisplayName, GUID, Email, ObjectID, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, TwoFactorAlgo, TwoFactorDigits, TwoFactorPeriod, LastContainerID, LanguageCode FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);

                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        // When no row is found, the object is left exactly as it was, including
                        // any UserID set before the call.
                        if (reader.Read())
                        {
                            ReadRow(reader);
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
        /// Fetch the Username from the database based on userId. Returns NULL if not found.
        /// </summary>
        public static string GetUsernameById(long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT Username, Domain FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);

                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        if (reader.Read())
                        {
                            // The result is Domain, a slash and Username, so a row with Domain D
                            // and Username U gives "D/U". null means no row has that ID.
                            return reader.SafeGetString("Domain", true) + "/" + reader.SafeGetString("Username", true);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        public static string GetObjectIdById(long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT ObjectID FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);

                    using (SQLiteDataReaderEx reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        if (reader.Read())
                        {
                            return reader.SafeGetString("ObjectID", true);
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        public static Dictionary<string, long> GetUserIdsByDistinguishedName(List<string> distinguishedNames, bool removeDuplicates = true)
        {
            // Null or empty input returns an empty dictionary without opening a connection.
            if (distinguishedNames == null || distinguishedNames.Count == 0) return new Dictionary<string, long>();

            if (removeDuplicates)
            {
                // Duplicate removal ignores case, so of "CN=A,DC=x" and "cn=a,dc=x" only the first
                // is sent to the query.
                distinguishedNames = distinguishedNames.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    List<string> paramKeys = new List<string>();
                    int index = 0;
                    foreach (string distinguishedname in distinguishedNames)
                    {
                        // Each DN gets its own numbered parameter ($udn_0, $udn_1 and so on), and
                        // the names are joined into the IN list. The statement grows with the
                        // input, but the values are never placed in the SQL text.
                        paramKeys.Add(String.Format("$udn_{0}", index));
                        cmd.Parameters.AddWithValue(String.Format("$udn_{0}", index), distinguishedname);
                        index += 1;
                    }

                    // IN compares with the column's default binary collation, so a DN matches only
                    // when its case equals the stored value.
                    cmd.CommandText = "SELECT DISTINCT UserID, DistinguishedName FROM User WHERE DistinguishedName IN ( " + String.Join(", ", paramKeys) + " ) ORDER BY UserID ASC";
                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        Dictionary<string, long> foundUsers = new Dictionary<string, long>();
                        while (reader.Read())
                        {
                            // Keys are lower-cased, so callers must look up with ToLowerInvariant.
                            // Two stored DNs that differ only in case map to one key, and Add then
                            // throws ArgumentException.
                            foundUsers.Add(reader.SafeGetString("DistinguishedName", true).ToLowerInvariant(), reader.SafeGetInt64("UserID", true));
                        }

                        if (foundUsers.Count == 0)
                        {
                            return new Dictionary<string, long>();
                        }
                        else
                        {
                            return foundUsers;
                        }
                    }
                }
            }
        }

        public bool RefreshID()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Matches Domain and Username with the default case-sensitive comparison and
                    // takes the first row (LIMIT offset 0, count 1). Insert relies on this to pick
                    // up the ID of the row it just wrote.
                    cmd.CommandText = "SELECT UserID FROM User WHERE Domain = $domain AND Username = $username LIMIT 0,1";
                    cmd.Parameters.AddWithValue("$domain", Domain);
                    cmd.Parameters.AddWithValue("$username", Username);
                    // UserID is overwritten with whatever the query returns, and only a positive
                    // value counts as found.
                    UserID = cmd.ExecuteInt64();
                    return (UserID > 0);
                }
            }
        }

        private long userOrGuidExists()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The two tests mirror the table's two unique keys, so a hit is a row the
                    // insert would collide with. An account whose name changed in the directory is
                    // still found through its GUID.
                    cmd.CommandText = "SELECT UserID FROM User WHERE ( Domain = $domain AND Username = $username ) OR GUID = $guid";
                    cmd.Parameters.AddWithValue("$username", Username);
                    cmd.Parameters.AddWithValue("$domain", Domain);
                    cmd.Parameters.AddWithValue("$guid", GUID);
                    return cmd.ExecuteInt64();
                }
            }
        }

        public bool Insert()
        {
            // If we already have a UserID, switch over to Update() method
            if (UserID > 0)
            {
                // An object that already has an ID is updated in place, so Insert may be called on
                // loaded users.
                return Update();
            }

            // Test if the user we're trying to insert already exists, and if so update the UserID and run Update() instead
            long resultFind = userOrGuidExists();
            // A row found by name or GUID is adopted and updated instead of inserted. Update then
            // writes Email, DN, DisplayName, Settings, LastLogin and LanguageCode, and keeps the
            // row's stored Username, Domain and GUID.
            if (resultFind > 0)
            {
                UserID = resultFind;
                return Update();
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // ON CONFLICT covers a row with the same Domain and Username that appears
                    // between the lookup above and this statement. It updates Email,
                    // DistinguishedName, DisplayName and LastLogin from this insert and keeps the
                    // stored Settings, GUID and Created. A GUID clash is not covered and raises
                    // the constraint error handled below.
                    cmd.CommandText = "INSERT INTO User (Username, Domain, DisplayName, GUID, Email, ObjectID, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, LastContainerID, LanguageCode) VALUES ($username, $domain, $displayname, $guid, $email, $objectId, $dn, $settings, DATETIME('now'), NULL, $twofactor, $lastContainer, $languageCode) ON CONFLICT (Domain, Username) DO UPDATE SET Email = excluded.Email, DistinguishedName = excluded.DistinguishedName, DisplayName = excluded.DisplayName, LastLogin = excluded.LastLogin";
                    cmd.Parameters.AddWithValue("$username", Username);
                    cmd.Parameters.AddWithValue("$domain", Domain);
                    cmd.Parameters.AddWithValue("$displayname", DisplayName);
                    cmd.Parameters.AddWithValue("$guid", GUID);
                    cmd.Parameters.AddWithValue("$email", Email);
                    cmd.Parameters.AddWithValue("$objectId", ObjectID);
                    cmd.Parameters.AddWithValue("$dn", DistinguishedName);
                    cmd.Parameters.AddWithValue("$settings", (long)Settings);
                    cmd.Parameters.AddByteArrayAsBase64("$twofactor", TwoFactorKey);
                    cmd.Parameters.AddNullableInt64("$lastContainer", LastContainerID);
                    cmd.Parameters.AddWithValue("$languageCode", LanguageCode);

                    try
                    {
                        cmd.ExecuteNonQuery();
                        // After the write, the ID is looked up again by Domain and Username, which
                        // sets UserID on this object; the return value is that lookup's result.
                        return RefreshID();
                    }
                    catch (System.Data.SQLite.SQLiteException ex)
                    {
                        // Only SQLite constraint errors, recognised by their message text, are
                        // logged and turned into false. Every other SQLite error propagates.
                        if (ex.Message.Contains("constraint failed"))
                        {
                            Log.Write("Constraint failure in user insert operation.", LogCat.WARNING);
                            return false;
                        }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// All users go into one multi-row INSERT, so the batch succeeds or fails as a whole. A
        /// constraint error undoes every row of the statement and returns false.
        /// </summary>
        public static bool UpsertBatch(List<User> users)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    List<string> paramGroups = new List<string>();
                    int index = 0;
                    foreach (User user in users)
                    {
                        // Row n uses the parameters $username_n, $domain_n, $guid_n, $dn_n and
                        // $settings_n; the index is passed five times because each placeholder
                        // takes its own format argument. Created comes from SQLite and LastLogin
                        // is NULL.
                        paramGroups.Add(String.Format("($username_{0}, $domain_{1}, $guid_{2}, $dn_{3}, $settings_{4}, DATETIME('now'), NULL)", index, index, index, index, index));
                        cmd.Parameters.AddWithValue(String.Format("$username_{0}", index), user.Username);
                        cmd.Parameters.AddWithValue(String.Format("$domain_{0}", index), user.Domain);
                        cmd.Parameters.AddWithValue(String.Format("$guid_{0}", index), user.GUID);
                        cmd.Parameters.AddWithValue(String.Format("$dn_{0}", index), user.DistinguishedName);
                        cmd.Parameters.AddWithValue(String.Format("$settings_{0}", index), (long)user.Settings);
                        index += 1;
                    }

                    cmd.CommandText = "INSERT INTO User (Username, Domain, GUID, DistinguishedName, Settings, Created, LastLogin) VALUES ";
                    // An empty list leaves VALUES without rows. SQLite rejects that as a syntax
                    // error, which is rethrown because its message does not mention a constraint.
                    cmd.CommandText += String.Join(", ", paramGroups) + " ";
                    // On a name clash, GUID and DN are replaced but Settings is ORed, so bits are
                    // added and never removed: stored 32 with incoming 6 becomes 38. DisplayName,
                    // Email and the other columns of an existing row stay untouched.
                    cmd.CommandText += "ON CONFLICT (Domain, Username) DO UPDATE SET GUID = excluded.GUID, DistinguishedName = excluded.DistinguishedName, Settings = Settings | excluded.Settings";

                    try
                    {
                        int result = cmd.ExecuteNonQuery();
                        // ExecuteNonQuery counts inserted and updated rows alike, so true means at
                        // least one row was written.
                        return result > 0;
                    }
                    catch (System.Data.SQLite.SQLiteException ex)
                    {
                        if (ex.Message.Contains("constraint failed"))
                        {
                            Log.Write("Constraint failure in user insert operation.", LogCat.WARNING);
                            return false;
                        }
                        throw;
                    }
                }
            }
        }

        public bool Update()
        {
            // An unsaved object throws NullReferenceException here rather than silently matching
            // no row.
            if (UserID == 0) throw new NullReferenceException("Cannot update unloaded User object.");

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Username, Domain, GUID, ObjectID, the two-factor columns and LastContainerID
                    // are left as stored.
                    cmd.CommandText = "UPDATE User SET Email = $email, DistinguishedName = $dn, DisplayName = $displayname, Settings = $settings, LastLogin = $lastlogin, LanguageCode = $languageCode WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$email", Email);
                    cmd.Parameters.AddWithValue("$dn", DistinguishedName);
                    cmd.Parameters.AddWithValue("$displayname", DisplayName);
                    cmd.Parameters.AddWithValue("$settings", (long)Settings);
                    cmd.Parameters.AddWithValue("$lastlogin", DatabaseSettings.DateTimeToDBString(LastLogin));
                    cmd.Parameters.AddWithValue("$languageCode", LanguageCode);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    // SQLite counts a matched row as changed even when its values stay the same,
                    // so false means only that no row has this UserID.
                    if (rowsAffected > 0)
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

        /// <summary>
        /// Same update as UpdateUserDetails(), inside the caller's transaction on its connection.
        /// </summary>
        public bool UpdateUserDetails(SQLiteConnection conn, SQLiteTransaction transaction)
        {
            if (UserID == 0) throw new NullReferenceException("Cannot update unloaded User object.");

            // The command joins the caller's transaction, so the change is not visible to other
            // connections until the caller commits, and a rollback undoes it.
            using (SQLiteCommand cmd = new SQLiteCommand("", conn, transaction))
            {
                // Domain is not among the updated columns, so an account that moved domain keeps
                // its old Domain value here.
                cmd.CommandText = "UPDATE User SET Username = $username, DistinguishedName = $dn, Email = $email, DisplayName = $displayname WHERE UserID = $userid";
                cmd.Parameters.AddWithValue("$userid", UserID);
                cmd.Parameters.AddWithValue("$username", Username);
                cmd.Parameters.AddWithValue("$dn", DistinguishedName);
                cmd.Parameters.AddWithValue("$email", Email);
                cmd.Parameters.AddWithValue("$displayname", DisplayName);

                return cmd.ExecuteNonQuery() > 0;
            }
        }

        public bool UpdateUserDetails()
        {
            if (UserID == 0) throw new NullReferenceException("Cannot update unloaded User object.");

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "UPDATE User SET Username = $username, DistinguishedName = $dn, Email = $email, DisplayName = $displayname WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$username", Username);
                    cmd.Parameters.AddWithValue("$dn", DistinguishedName);
                    cmd.Parameters.AddWithValue("$email", Email);
                    cmd.Parameters.AddWithValue("$displayname", DisplayName);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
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

        public bool SetTwoFactorKey(int algorithm = 0, int digits = 6, int period = 30)
        {
            // A null key turns the call into ClearTwoFactorKey, which also removes the
            // TwoFactorConfigured bit.
            if (TwoFactorKey == null)
            {
                return ClearTwoFactorKey();
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The bit is ORed into the stored Settings, not into this object's Settings.
                    // An Update afterwards without reloading writes the old Settings back and
                    // drops the bit again.
                    cmd.CommandText = "UPDATE User SET TwoFactorKey = $twofactor, TwoFactorAlgo = $algorithm, TwoFactorDigits = $digits, TwoFactorPeriod = $period, Settings = Settings | $tfaset WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddByteArrayAsBase64("$twofactor", TwoFactorKey);
                    cmd.Parameters.AddWithValue("$algorithm", algorithm);
                    cmd.Parameters.AddWithValue("$digits", digits);
                    cmd.Parameters.AddWithValue("$period", period);
                    cmd.Parameters.AddWithValue("$tfaset", (int)UserSetting.TwoFactorConfigured);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool SetPatchNotificationPending(bool major, bool minor)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Only users who opted in get the pending bit. With major true, rows holding
                    // PatchNotificationMajor (2048) qualify, and with minor true, rows holding
                    // PatchNotificationMinor (4096) qualify. Both false updates nothing and
                    // returns false.
                    cmd.CommandText = "UPDATE User SET Settings = Settings | $patchpending " +
                        "WHERE ($major = 1 AND (Settings & $majornotifications) = $majornotifications) OR ($minor = 1 AND (Settings & $minornotifications) = $minornotifications) ";
                    cmd.Parameters.AddWithValue("$patchpending", (long)UserSetting.PatchNotificationPending);
                    cmd.Parameters.AddWithValue("$major", major ? 1 : 0);
                    cmd.Parameters.AddWithValue("$minor", minor ? 1 : 0);
                    cmd.Parameters.AddWithValue("$majornotifications", (long)UserSetting.PatchNotificationMajor);
                    cmd.Parameters.AddWithValue("$minornotifications", (long)UserSetting.PatchNotificationMinor);


                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool IsPatchNotificationPending()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Reads the stored bit rather than Settings, so it sees a bit raised by
                    // SetPatchNotificationPending after this object was loaded.
                    cmd.CommandText = "SELECT COUNT(UserID) AS ucount FROM User WHERE (Settings & $patchpending) = $patchpending AND UserID = $userId";
                    cmd.Parameters.AddWithValue("$patchpending", (long)UserSetting.PatchNotificationPending);
                    cmd.Parameters.AddWithValue("$userId", UserID);

                    // SQLite returns COUNT as a 64-bit integer, which this cast relies on.
                    long result = (long)cmd.ExecuteScalar();
                    return (result > 0);
                }
            }
        }

        public bool ClearPendingPatchNotification()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Clears only the 8192 bit in the row by ANDing with its complement. This
                    // object's Settings keeps its old value.
                    cmd.CommandText = "UPDATE User SET Settings = Settings & ~$patchpending WHERE UserID = $userId";
                    cmd.Parameters.AddWithValue("$patchpending", (long)UserSetting.PatchNotificationPending);
                    cmd.Parameters.AddWithValue("$userId", UserID);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool ClearTwoFactorKey()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The key column and the TwoFactorConfigured bit are cleared together. The
                    // algorithm, digits and period columns keep their values.
                    cmd.CommandText = "UPDATE User SET TwoFactorKey = NULL, Settings = Settings & ~$tfaset WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$tfaset", (long)UserSetting.TwoFactorConfigured);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        // The device cache is updated only when a row was actually changed.
                        TwoFactorDeviceCache.UnRegisterForUser(UserID);
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool DisableTwoFactorAllUsers()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // With no WHERE clause every row is updated, so any non-empty table returns
                    // true and clears the device cache for all users.
                    cmd.CommandText = "UPDATE User SET TwoFactorKey = NULL";
                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        TwoFactorDeviceCache.UnRegisterForAllUsers();
                        return true;
                    }
                    return false;
                }
            }
        }

        public static bool RegisterLogin(long userId, string ipAddress)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Static and keyed by ID, so no User object needs to be loaded. The time is
                    // SQLite's DATETIME('now'), which is UTC.
                    cmd.CommandText = "UPDATE User SET LastLogin = DATETIME('now'), LastIPAddr = $ipaddr WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    cmd.Parameters.AddWithValue("$ipaddr", ipAddress);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool UpdateEmailAddress()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // This and the other single-column updates below match on UserID alone. For an
                    // unsaved object (ID 0) they return false instead of throwing, since
                    // AUTOINCREMENT IDs start at 1.
                    cmd.CommandText = "UPDATE User SET Email = $email WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$email", Email);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool UpdateDisplayName()
        {
            // Unlike the other single-column updates, failures here are logged and turned into
            // false instead of propagating.
            try
            {
                using (SQLiteConnection conn = DatabaseSettings.GetConnection())
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = "UPDATE User SET DisplayName = $displayName WHERE UserID = $userid";
                        cmd.Parameters.AddWithValue("$userid", UserID);
                        cmd.Parameters.AddWithValue("$displayName", DisplayName);

                        int rowsAffected = cmd.ExecuteNonQuery();
                        if (rowsAffected > 0)
                        {
                            return true;
                        }
                        return false;
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log.WriteException("Exception updating user Display Name (" + UserID + ", " + DisplayName + ").", ex);
                return false;
            }
        }

        public bool UpdateDistinguishedName()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "UPDATE User SET DistinguishedName = $dn WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$dn", DistinguishedName);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool UpdateObjectId()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "UPDATE User SET ObjectID = $objectid WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$objectid", ObjectID);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool UpdateLastContainer(long containerId)
        {
            // The property changes before the write, so it keeps the new value even when no row
            // matches.
            LastContainerID = containerId;

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "UPDATE User SET LastContainerID = $lastcontainer WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddNullableInt64("$lastcontainer", LastContainerID);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        public bool UpdateSettings()
        {
            if (UserID == 0) throw new NullReferenceException("Cannot update unloaded User object.");

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Writes only Settings, for example after InheritSettings or
                    // ReinitialiseInheritedPermissions changed the bits in memory.
                    cmd.CommandText = "UPDATE User SET Settings = $settings WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);
                    cmd.Parameters.AddWithValue("$settings", (long)Settings);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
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

        public bool Delete()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Deletes by UserID alone. The object keeps all its properties, UserID
                    // included, after the row is gone.
                    cmd.CommandText = "DELETE FROM User WHERE UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", UserID);

                    int rowsAffected = cmd.ExecuteNonQuery();
                    if (rowsAffected > 0)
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

        //static methods
        /// <summary>
        /// Load the user from the database, returning null if the user does not exist
        /// </summary>
        public static User FindUser(string domain, string username, bool includeGroupMembers, bool includeGroups = false, bool ignoreNullDomain = false)
        {
            // A blank domain either becomes null, which the SQL treats as any domain, or throws
            // ArgumentNullException, depending on ignoreNullDomain. A blank username always
            // throws.
            if (String.IsNullOrWhiteSpace(domain))
            {
                if (ignoreNullDomain)
                {
                    domain = null;
                }
                else
                {
                    throw new ArgumentNullException("A domain must be specified.");
                }
            }
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException("A username must be specified.");
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Domain and Username compare with COLLATE NOCASE, which folds ASCII letters
                    // only. With the domain ignored, same-named accounts in different domains can
                    // all match; there is no ORDER BY, and only the first row read is returned.
                    cmd.CommandText = "SELECT DISTINCT UserID, Username, Domain, ObjectID, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, LanguageCode " +
                        "FROM User WHERE ( $domain IS NULL OR Domain COLLATE NOCASE = $domain ) AND Username COLLATE NOCASE = $username AND ( $includeGroups = 1 OR (Settings & $isgroup) <> $isgroup ) AND ( $includeGroupMembers = 1 OR (Settings & $fromgroup) <> $fromgroup )";
                    cmd.Parameters.AddWithValue("$domain", domain);
                    cmd.Parameters.AddWithValue("$username", username);
                    // The boolean flags are compared with 1 in the SQL, so they must bind as 1 and
                    // 0. includeGroups false leaves out IsGroup rows, and includeGroupMembers
                    // false leaves out AddedFromGroup rows.
                    cmd.Parameters.AddWithValue("$includeGroups", includeGroups);
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$includeGroupMembers", includeGroupMembers);
                    cmd.Parameters.AddWithValue("$fromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        if (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            return u;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Determines if the specified username has the account expiry check disabled.
        /// </summary>
        /// <returns><c>true</c> if the account expiry check is bypassed, <c>false</c> otherwise.</returns>
        /// <param name="domain">The username domain to lookup. Case insensitive</param>
        /// <param name="username">The username to lookup. Case insensitive.</param>
        public static bool IsExpiredAccountCheckBypassed(string domain, string username)
        {
            // Groups are included but implicit users are not, so an account known only through a
            // group returns false. A blank domain makes FindUser throw.
            var user = FindUser(domain, username, false, true);
            if (user == null)
            {
                return false;
            }

            return (user.Settings & UserSetting.BypassAccountExpiredChecks) == UserSetting.BypassAccountExpiredChecks;
        }

        public bool CanManagedContainerPermissions(long containerId)
        {
            // EditSettings grants management of every container, including container ID 0.
            if ((Settings & UserSetting.EditSettings) == UserSetting.EditSettings)
            {
                return true;
            }

            // For users without EditSettings, a container ID of 0 or below gives false without
            // consulting container permissions.
            if (containerId > 0)
            {
                // are we a computer manager?
                if ((UserContainer.GetUserPermissionsByContainer(UserID, containerId) & ContainerPermission.PermissionsManager) == ContainerPermission.PermissionsManager)
                {
                    return true;
                }
            }

            return false;
        }

        public static UserSetting GetGroupSettings(long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // UserGroup links a member (UserID) to a group row (GroupID) in this same
                    // table, so the join reads the Settings of every group the member belongs to.
                    cmd.CommandText = "SELECT Settings FROM UserGroup JOIN User ON User.UserID = UserGroup.GroupID WHERE UserGroup.UserID = $userid";
                    cmd.Parameters.AddWithValue("$userid", userId);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        UserSetting ret = UserSetting.None;
                        while (reader.Read())
                        {
                            // Only three bits are taken from each group and ORed together: groups
                            // with Settings 9 and 259 give 8 | 2 = 10. Other bits, such as
                            // AllowExpiryTime (256), are ignored. The narrowing to int keeps every
                            // defined bit.
                            int groupSettings = (int)reader.GetInt64(0);

                            // ALLOW Edit Settings if this group has been given permission
                            if ((groupSettings & (int)UserSetting.EditSettings) == (int)UserSetting.EditSettings)
                            {
                                ret |= UserSetting.EditSettings;
                            }

                            // ALLOW Edit Self Service if this group has been given permission
                            if ((groupSettings & (int)UserSetting.EditSelfService) == (int)UserSetting.EditSelfService)
                            {
                                ret |= UserSetting.EditSelfService;
                            }

                            // ALLOW View History if this group has been given permission
                            if ((groupSettings & (int)UserSetting.ViewHistory) == (int)UserSetting.ViewHistory)
                            {
                                ret |= UserSetting.ViewHistory;
                            }
                        }
                        return ret;
                    }
                }
            }
        }

        /// <summary>
        /// Load the user from the database by GUID, returning null if the user does not exist.
        /// </summary>
        public static User FindUserByGUID(string guid, bool includeGroupMembers)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Group rows are always left out. $includeGroups is bound to
                    // includeGroupMembers and only decides whether AddedFromGroup rows may match.
                    // GUID must match exactly, case included, and ObjectID is not selected.
                    cmd.CommandText = "SELECT DISTINCT UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, LanguageCode " +
                        "FROM User WHERE GUID = $guid AND (Settings & $isgroup) <> $isgroup AND ( $includeGroups = 1 OR (Settings & $fromgroup) <> $fromgroup )";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    cmd.Parameters.AddWithValue("$includeGroups", includeGroupMembers);
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$fromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        if (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            return u;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        public static User FindUserOrGroupByGUID(string guid, bool includeGroupMembers)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Same as FindUserByGUID without the IsGroup test, so a group row can be
                    // returned.
                    cmd.CommandText = "SELECT DISTINCT UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, LanguageCode " +
                        "FROM User WHERE GUID = $guid AND ( $includeGroups = 1 OR (Settings & $fromgroup) <> $fromgroup )";
                    cmd.Parameters.AddWithValue("$guid", guid);
                    cmd.Parameters.AddWithValue("$includeGroups", includeGroupMembers);
                    cmd.Parameters.AddWithValue("$fromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        if (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            return u;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
            }
        }

        public static UserWithGroups FindGroupUser(string domain, string username)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Returns one row per group membership of a matching user, one that has
                    // AddedFromGroup set and is not a group. The g-prefixed aliases carry that
                    // group's columns in the same row.
                    cmd.CommandText = "SELECT DISTINCT User.UserID, User.Username, User.Domain, User.DisplayName, User.GUID, User.ObjectID, User.Email, " +
                        "User.DistinguishedName, User.Settings, User.Created, User.LastLogin, User.LanguageCode, ug.UserID AS gUserID, ug.Username AS gUsername, " +
                        "ug.Domain AS gDomain, ug.GUID as gGUID, ug.DistinguishedName AS gDN, ug.Settings AS gSettings FROM User " +
                        "JOIN UserGroup ON UserGroup.UserID = User.UserID JOIN User AS ug ON ug.UserID = UserGroup.GroupID WHERE User.Domain COLLATE NOCASE = $domain " +
                        "AND User.Username COLLATE NOCASE = $username AND (User.Settings & $isgroup) <> $isgroup AND (User.Settings & $fromgroup) = $fromgroup";
                    cmd.Parameters.AddWithValue("$domain", domain);
                    cmd.Parameters.AddWithValue("$username", username);
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$fromgroup", (long)UserSetting.AddedFromGroup);

                    // SingleResult limits the reader to one result set, not one row; the loop
                    // reads every membership row.
                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        UserWithGroups u = null;
                        List<User> groups = new List<User>();
                        while (reader.Read())
                        {
                            // The user's columns repeat on every row, so only the first row fills
                            // the user.
                            if (u == null)
                            {
                                u = new UserWithGroups();
                                u.ReadRow(reader);
                            }

                            User g = new User
                            {
                                UserID = reader.SafeGetInt32("gUserID", true),
                                Username = reader.SafeGetString("gUsername", true),
                                Domain = reader.SafeGetString("gDomain", true),
                                GUID = reader.SafeGetString("gGUID", true),
                                DistinguishedName = reader.SafeGetString("gDN", true),
                                Settings = (UserSetting)reader.SafeGetInt64("gSettings", true)
                            };
                            groups.Add(g);
                        }

                        // A user without memberships produces no rows and returns null, even when
                        // the account exists.
                        if (u == null || u.UserID == 0)
                        {
                            return null;
                        }
                        u.Groups = groups;
                        return u;
                    }
                }
            }
        }

        public static IReadOnlyList<User> SearchForUser(string searchTerm, bool includeGroupMembers = true)
        {
            // % and * are removed before SplitUsername splits the term into domain and user parts.
            searchTerm = searchTerm.Replace("%", String.Empty).Replace("*", String.Empty);

            string domainPattern;
            string userPattern;
            searchTerm.SplitUsername(out domainPattern, out userPattern);
            // A term without a user part returns an empty list without querying.
            if (String.IsNullOrWhiteSpace(userPattern))
            {
                return new List<User>();
            }

            if (!String.IsNullOrWhiteSpace(domainPattern))
            {
                domainPattern = "%" + domainPattern + "%";
            }
            else
            {
                domainPattern = null;
            }
            // Both parts become substring patterns, so a user part "adm" becomes "%adm%"; SQLite's
            // LIKE ignores ASCII case. A missing domain part stays null and matches every domain.
            userPattern = "%" + userPattern + "%";

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Groups are always eligible, while includeGroupMembers false drops implicit
                    // users. Results are ordered by Domain, then Username.
                    cmd.CommandText = "SELECT DISTINCT UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, LanguageCode " +
                        "FROM User WHERE ( $domain IS NULL OR Domain LIKE $domain ) AND Username LIKE $username AND ( $includeGroups = 1 OR (Settings & $fromgroup) <> $fromgroup ) ORDER BY Domain, Username";
                    cmd.Parameters.AddWithValue("$domain", domainPattern);
                    cmd.Parameters.AddWithValue("$username", userPattern);
                    cmd.Parameters.AddWithValue("$includeGroups", includeGroupMembers);
                    cmd.Parameters.AddWithValue("$fromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader(System.Data.CommandBehavior.SingleResult)))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }

                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }


        public static IReadOnlyList<User> All(bool explicitUsers, bool implicitUsers, bool groups)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The three flags select disjoint sets: explicit users (neither bit), implicit
                    // users (AddedFromGroup without IsGroup) and groups (IsGroup). All(true,
                    // false, true) gives explicit users and groups, and all three false gives an
                    // empty list.
                    cmd.CommandText = "SELECT UserID, Username, Domain, DisplayName, Email, GUID, DistinguishedName, Settings, TwoFactorKey FROM User WHERE " +
                        "( $explicit = 1 AND (Settings & $isgroup) <> $isgroup AND (Settings & $addedfromgroup) <> $addedfromgroup ) OR " +
                        "( $implicit = 1 AND (Settings & $isgroup) <> $isgroup AND (Settings & $addedfromgroup) = $addedfromgroup ) OR " +
                        "( $groups = 1 AND (Settings & $isgroup) = $isgroup ) ORDER BY Domain, Username";
                    cmd.Parameters.AddWithValue("$explicit", explicitUsers);
                    cmd.Parameters.AddWithValue("$implicit", implicitUsers);
                    cmd.Parameters.AddWithValue("$groups", groups);
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$addedfromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }

                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Users (explicit and added from groups) and/or groups read inside the caller's
        /// transaction. onlyActive leaves out Entra ID users, which have no Active Directory
        /// object to check against.
        /// </summary>
        public static IReadOnlyList<User> All(bool onlyActive, bool includeUsers, bool includeGroups, SQLiteConnection conn, SQLiteTransaction transaction)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("", conn, transaction))
            {
                // includeUsers takes every non-group row, explicit and implicit alike, and
                // onlyActive adds the EntraUser test on top. The list is returned as built, empty
                // when nothing matches.
                cmd.CommandText = "SELECT UserID, Username, Domain, DisplayName, Email, GUID, ObjectID, DistinguishedName, Settings, Created, LastLogin, LanguageCode FROM User WHERE " +
                    "( ( $users = 1 AND (Settings & $isgroup) <> $isgroup ) OR ( $groups = 1 AND (Settings & $isgroup) = $isgroup ) ) " +
                    "AND ( $onlyActive = 0 OR (Settings & $entrauser) <> $entrauser ) ORDER BY Domain, Username";
                cmd.Parameters.AddWithValue("$users", includeUsers);
                cmd.Parameters.AddWithValue("$groups", includeGroups);
                cmd.Parameters.AddWithValue("$onlyActive", onlyActive);
                cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                cmd.Parameters.AddWithValue("$entrauser", (long)UserSetting.EntraUser);

                using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                {
                    List<User> users = new List<User>();
                    while (reader.Read())
                    {
                        User u = new User();
                        u.ReadRow(reader);
                        users.Add(u);
                    }
                    return users;
                }
            }
        }

        public static IReadOnlyList<User> AllExplicitUsers()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Explicit users only, ordered by Username ignoring case and then by Domain.
                    cmd.CommandText = "SELECT UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, LanguageCode " +
                        "FROM User WHERE (Settings & $isgroup) <> $isgroup AND (Settings & $addedfromgroup) <> $addedfromgroup ORDER BY Username COLLATE NOCASE ASC, Domain ASC";
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$addedfromgroup", (long)UserSetting.AddedFromGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }

                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static IReadOnlyList<User> AllGroups()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // DisplayName is not selected for groups.
                    cmd.CommandText = "SELECT UserID, Username, Domain, GUID, Email, DistinguishedName, Settings, Created, LastLogin " +
                        "FROM User WHERE (Settings & $isgroup) = $isgroup ORDER BY Domain, Username";
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }

                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static long CountGroupsAndExplicitUsers(string searchTerm = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Counts groups plus explicit users with the same WHERE as
                    // AllGroupsAndExplicitUsersLimited, so for one searchTerm the count and the
                    // pages agree.
                    cmd.CommandText = "SELECT COUNT(UserID) FROM User WHERE ( (Settings & $isgroup) = $isgroup OR " +
                                      "( (Settings & $isgroup) <> $isgroup AND (Settings & $addedfromgroup) <> $addedfromgroup ) ) " +
                                      "AND ( $search IS NULL OR User.Username LIKE $search )";
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$addedfromgroup", (long)UserSetting.AddedFromGroup);

                    string searchWildcard = null;
                    if (!String.IsNullOrWhiteSpace(searchTerm))
                    {
                        // The term is cleaned by SanitizeString with
                        // FilterFlags.AlwaysAllowWildcards and wrapped in %, so it matches
                        // anywhere in Username. A blank term leaves $search null, which matches
                        // every row.
                        searchWildcard = "%" + searchTerm.SanitizeString(FilterFlags.AlwaysAllowWildcards) + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", searchWildcard);

                    return cmd.ExecuteInt64();
                }
            }
        }

        /// <summary>
        /// Fetch a limited number of users/groups.
        /// </summary>
        /// <param name="start">The offset of users to start returning.</param>
        /// <param name="limit">The number of users/groups to return.</param>
        /// <param name="sortGroupsFirst">Return groups before users.</param>
        public static IReadOnlyList<User> AllGroupsAndExplicitUsersLimited(int start, int limit, bool sortGroupsFirst, string searchTerm = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, LanguageCode " +
                        "FROM User WHERE ( (Settings & $isgroup) = $isgroup OR ( (Settings & $isgroup) <> $isgroup AND (Settings & $addedfromgroup) <> $addedfromgroup ) ) AND " +
                        "( $search IS NULL OR User.Username LIKE $search )";
                    if (sortGroupsFirst)
                    {
                        // (Settings & 1) is 1 for groups and 0 for users, so DESC puts groups
                        // first. Both orders then sort by Username ignoring case, then by Domain.
                        cmd.CommandText += "ORDER BY (Settings & $isgroup) DESC, Username COLLATE NOCASE ASC, Domain ASC ";
                    }
                    else
                    {
                        cmd.CommandText += "ORDER BY Username COLLATE NOCASE ASC, Domain ASC ";
                    }
                    // LIMIT takes offset and count, so start 20 with limit 10 returns the 21st to
                    // 30th rows of this order.
                    cmd.CommandText += "LIMIT $offset, $rowcount";

                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);
                    cmd.Parameters.AddWithValue("$addedfromgroup", (long)UserSetting.AddedFromGroup);
                    cmd.Parameters.AddWithValue("$offset", start);
                    cmd.Parameters.AddWithValue("$rowcount", limit);

                    string searchWildcard = null;
                    if (!String.IsNullOrWhiteSpace(searchTerm))
                    {
                        searchWildcard = "%" + searchTerm.SanitizeString(FilterFlags.AlwaysAllowWildcards) + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", searchWildcard);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }

                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static IReadOnlyList<string> AllGroupGuids()
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Lists the GUIDs of all group rows in text order.
                    cmd.CommandText = "SELECT DISTINCT GUID FROM User WHERE (Settings & $isgroup) = $isgroup ORDER BY GUID";
                    cmd.Parameters.AddWithValue("$isgroup", (long)UserSetting.IsGroup);

                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        List<string> ret = new List<string>();
                        while (reader.Read())
                        {
                            ret.Add(reader.SafeGetString(0));
                        }

                        if (ret.Count == 0)
                        {
                            return new List<string>();
                        }
                        else
                        {
                            return ret;
                        }
                    }
                }
            }
        }

        public static IReadOnlyList<User> AllGroupMembers(long groupId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // UserID is qualified because UserGroup has a UserID column too. Joining on
                    // UserGroup.UserID lists the members of the group whose row ID is $groupid.
                    cmd.CommandText = "SELECT User.UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, LanguageCode FROM User " +
                                         "JOIN UserGroup ON UserGroup.UserID = User.UserID " +
                                         "WHERE UserGroup.GroupID = $groupid " +
                                         "ORDER BY Username COLLATE NOCASE ASC, Domain ASC";
                    cmd.Parameters.AddWithValue("$groupid", groupId);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }
                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static long CountGroupMembers(long groupId, string searchTerm = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Uses the same filter as the paged AllGroupMembers, so the count matches its
                    // pages.
                    cmd.CommandText = "SELECT COUNT(User.UserID) FROM User JOIN UserGroup ON UserGroup.UserID = User.UserID " +
                                         "WHERE UserGroup.GroupID = $groupid AND ( $search IS NULL OR User.Username LIKE $search )";
                    cmd.Parameters.AddWithValue("$groupid", groupId);

                    string searchWildcard = null;
                    if (!String.IsNullOrWhiteSpace(searchTerm))
                    {
                        searchWildcard = "%" + searchTerm.SanitizeString(FilterFlags.AlwaysAllowWildcards) + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", searchWildcard);

                    return cmd.ExecuteInt64();
                }
            }
        }

        public static IReadOnlyList<User> AllGroupMembers(long groupId, long start, long limit, string searchTerm = null)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // start and limit become the LIMIT offset and count, so start 0 with limit 25
                    // gives the first 25 members by Username.
                    cmd.CommandText = "SELECT User.UserID, Username, Domain, DisplayName, GUID, Email, DistinguishedName, Settings, Created, LastLogin, TwoFactorKey, LanguageCode FROM User " +
                                         "JOIN UserGroup ON UserGroup.UserID = User.UserID " +
                                         "WHERE UserGroup.GroupID = $groupid AND ( $search IS NULL OR User.Username LIKE $search ) " +
                                         "ORDER BY Username COLLATE NOCASE ASC, Domain ASC " +
                                         "LIMIT $offset, $limit";
                    cmd.Parameters.AddWithValue("$groupid", groupId);
                    cmd.Parameters.AddWithValue("$offset", start);
                    cmd.Parameters.AddWithValue("$limit", limit);

                    string searchWildcard = null;
                    if (!String.IsNullOrWhiteSpace(searchTerm))
                    {
                        searchWildcard = "%" + searchTerm.SanitizeString(FilterFlags.AlwaysAllowWildcards) + "%";
                    }
                    cmd.Parameters.AddWithValue("$search", searchWildcard);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }
                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static IReadOnlyList<User> AllUserGroups(long userId)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // The reverse join: matching UserGroup.GroupID to User.UserID lists the group
                    // rows the user belongs to. Only five columns are selected, so the other
                    // fields hold their left-out values.
                    cmd.CommandText = "SELECT User.UserID, Username, Domain, GUID, DistinguishedName FROM User " +
                                         "JOIN UserGroup ON UserGroup.GroupID = User.UserID " +
                                         "WHERE UserGroup.UserID = $userid " +
                                         "ORDER BY Username COLLATE NOCASE ASC, Domain ASC ";
                    cmd.Parameters.AddWithValue("$userid", userId);

                    using (var reader = new SQLiteDataReaderEx(cmd.ExecuteReader()))
                    {
                        List<User> users = new List<User>();
                        while (reader.Read())
                        {
                            User u = new User();
                            u.ReadRow(reader);
                            users.Add(u);
                        }
                        if (users.Count == 0)
                        {
                            return new List<User>();
                        }
                        else
                        {
                            return users;
                        }
                    }
                }
            }
        }

        public static void UpdateEmptyDomains(string newDomain)
        {
            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Only rows whose Domain is exactly the empty string change. If newDomain
                    // already has a row with the same Username, UNIQUE(Domain, Username) fails and
                    // the SQLiteException propagates.
                    cmd.CommandText = "UPDATE User SET Domain = $domain WHERE Domain = ''";
                    cmd.Parameters.AddWithValue("$domain", newDomain);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public bool CanBrowse()
        {
            // get all perms on this user, if any indicate that we can browse then we can
            if ((this.Settings & UserSetting.EditSettings) == UserSetting.EditSettings)
            {
                // EditSettings is checked before DisallowBrowsing, so users holding it can browse
                // even with that bit set.
                return true;
            }
            if ((this.Settings & UserSetting.DisallowBrowsing) == UserSetting.DisallowBrowsing)
            {
                return false;
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    // Two probes are joined by UNION ALL: a UserContainer row for the user itself,
                    // or one for any group the user belongs to, whose permissions share at least
                    // one bit with $permread. Each probe stops at its first row, so at most two
                    // rows come back, and any row means true.
                    cmd.CommandText = "SELECT UserID FROM ( " +
                        "SELECT User.UserID FROM User JOIN UserContainer AS expuc ON expuc.UserID = User.UserID WHERE User.UserID = $userid AND (expuc.UserPermissions & $permread) > 0 LIMIT 0,1" +
                    " ) UNION ALL SELECT UserID FROM ( " +
                        "SELECT User.UserID FROM User JOIN UserGroup ON UserGroup.UserID = User.UserID " +
                        "JOIN UserContainer AS impuc ON impuc.UserID = UserGroup.GroupID WHERE User.UserID = $userid AND (impuc.UserPermissions & $permread) > 0 " +
                        "LIMIT 0,1)";
                    cmd.Parameters.AddWithValue("$userid", this.UserID);
                    // (x & mask) > 0 holds when any bit of the mask is present, not only when all
                    // of them are.
                    cmd.Parameters.AddWithValue("$permread", 3493L);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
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
        /// Uses the same two probes as CanBrowse with the $toolperm mask. DisallowBrowsing is not
        /// consulted here.
        /// </summary>
        public bool CanRunComputerTasks()
        {
            // get all perms on this user, if any indicate that we can run computer tasks then we can
            if ((this.Settings & UserSetting.EditSettings) == UserSetting.EditSettings)
            {
                return true;
            }

            using (SQLiteConnection conn = DatabaseSettings.GetConnection())
            {
                using (SQLiteCommand cmd = new SQLiteCommand(conn))
                {
                    cmd.CommandText = "SELECT UserID FROM ( " +
                        "SELECT User.UserID FROM User JOIN UserContainer AS expuc ON expuc.UserID = User.UserID WHERE User.UserID = $userid AND (expuc.UserPermissions & $toolperm) > 0 LIMIT 0,1" +
                    " ) UNION ALL SELECT UserID FROM ( " +
                        "SELECT User.UserID FROM User JOIN UserGroup ON UserGroup.UserID = User.UserID " +
                        "JOIN UserContainer AS impuc ON impuc.UserID = UserGroup.GroupID WHERE User.UserID = $userid AND (impuc.UserPermissions & $toolperm) > 0 " +
                        "LIMIT 0,1)";
                    cmd.Parameters.AddWithValue("$userid", this.UserID);
                    cmd.Parameters.AddWithValue("$toolperm", 3456L);

                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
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
    }
}
