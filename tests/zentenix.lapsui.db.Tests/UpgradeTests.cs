/*
 * Tests the schema upgrade path. It builds a SQLite database by hand whose User, ADContainer,
 * UserContainer and SystemSettings tables have their version-1 columns and a few rows, and records
 * version 1 for each table. It then lets CheckDatabaseTables bring the database up to date.
 * Afterwards it checks the recorded version and the columns added by later versions, and confirms
 * that the old rows still load and can be written through the current data classes. Dispose calls
 * the fixture's Use, because this test points the static DatabaseSettings at a file of its own.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using Xunit;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.common.DatabaseConfig;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;
using zentenix.lapsui.db.LAPSDB.Links;

namespace zentenix.lapsui.db.Tests
{
    [Collection("Database")]
    public class UpgradeTests : IDisposable
    {
        /// <summary>
        /// Gives access to the fixture's Folder, where this test's own database file goes, and to
        /// Use for Dispose.
        /// </summary>
        private readonly DatabaseFixture _fixture;

        public UpgradeTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// Other tests in the collection expect the shared database, so the static file name must
        /// be restored even when this test fails.
        /// </summary>
        public void Dispose()
        {
            _fixture.Use();
        }

        /// <summary>
        /// A database whose User, ADContainer, UserContainer and SystemSettings tables are at
        /// version 1, holding rows, is brought to the current schema and its rows stay usable.
        /// </summary>
        [Fact]
        public void TablesAtVersionOneAreUpgradedWithTheirRows()
        {
            // This file lies beside the shared database but is separate from it, so the hand-made
            // version-1 tables never touch the shared tables.
            DatabaseSettings.SetDatabaseFilename(Path.Combine(_fixture.Folder, "old.sqlite"));
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                // The versioning table has to exist before UpdateVersion below can record a
                // version for each hand-made table.
                new DBVersioning().CreateTable(connection);
                using (SQLiteCommand command = new SQLiteCommand(connection))
                {
                    // These column lists leave out User.ObjectID, ADContainer.OwnerID,
                    // UserContainer.UpdateSetID and SystemSettings.VarType, so finding those
                    // columns later shows the upgrade steps ran. Each table is new, so its single
                    // row gets ID 1, which is why UserContainer can refer to ContainerID 1 and
                    // UserID 1.
                    command.CommandText =
                        "CREATE TABLE User (UserID INTEGER PRIMARY KEY AUTOINCREMENT, Username VARCHAR(1000) NOT NULL, Domain VARCHAR(1000) NOT NULL, Email VARCHAR(1000) NULL, GUID VARCHAR(50) NOT NULL UNIQUE, DistinguishedName VARCHAR(1000) NULL, Settings INTEGER NOT NULL, Created DATETIME NOT NULL, LastLogin DATETIME NULL, UNIQUE(Domain, Username)); " +
                        "CREATE TABLE ADContainer (ContainerID INTEGER PRIMARY KEY AUTOINCREMENT, ParentID INTEGER NULL, Name VARCHAR(1000) NOT NULL, DistinguishedName VARCHAR(5000), Path VARCHAR(5000) NOT NULL, GUID VARCHAR(64) NOT NULL, UpdateSetID INTEGER NULL, InheritPermissions INTEGER NOT NULL DEFAULT(0), FOREIGN KEY (ParentID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, UNIQUE (GUID)); " +
                        "CREATE TABLE UserContainer (UserContainerID INTEGER PRIMARY KEY AUTOINCREMENT, ContainerID INTEGER NOT NULL, UserID INTEGER NOT NULL, UserPermissions INTEGER NOT NULL, FOREIGN KEY (ContainerID) REFERENCES ADContainer (ContainerID) ON DELETE CASCADE, FOREIGN KEY (UserID) REFERENCES User (UserID) ON DELETE CASCADE, UNIQUE (ContainerID, UserID)); " +
                        "CREATE TABLE SystemSettings (SSID INTEGER PRIMARY KEY AUTOINCREMENT, Key VARCHAR(100) NOT NULL, Category VARCHAR(100) NOT NULL, SValue VARCHAR(2000) NULL, IValue INTEGER NULL, BackupDate INTEGER NOT NULL DEFAULT(-1), UNIQUE (Key, Category, BackupDate)); " +
                        "INSERT INTO User (Username, Domain, GUID, Settings, Created) VALUES ('old', 'TEST', 'guid-old', 0, '2020-01-02 03:04:05'); " +
                        "INSERT INTO ADContainer (Name, DistinguishedName, Path, GUID) VALUES ('Old', 'OU=Old,DC=test,DC=lan', '', 'guid-ou-old'); " +
                        "INSERT INTO UserContainer (ContainerID, UserID, UserPermissions) VALUES (1, 1, 1); ";
                    command.ExecuteNonQuery();
                }
                foreach (string table in new[] { "User", "ADContainer", "UserContainer", "SystemSettings" })
                {
                    // Marks each hand-made table as version 1, so the check below starts upgrading
                    // from there rather than from the current layout.
                    DBVersioning.UpdateVersion(connection, table, 1);
                }
            }

            Assert.True(DatabaseSettings.CheckDatabaseTables(DatabaseFixture.DatabaseAssembly));

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                // The User table must move from version 1 up to 9.
                Assert.Equal(9, DBVersioning.GetCurrentVersion(connection, "User"));
                Assert.True(DatabaseSettings.ColumnExists(connection, "User", "ObjectID"));
                Assert.True(DatabaseSettings.ColumnExists(connection, "ADContainer", "OwnerID"));
                Assert.True(DatabaseSettings.ColumnExists(connection, "UserContainer", "UpdateSetID"));
                Assert.True(DatabaseSettings.ColumnExists(connection, "SystemSettings", "VarType"));
            }

            User user = new User();
            Assert.True(user.LoadByID(1));
            Assert.Equal("old", user.Username);
            ADContainer container = new ADContainer();
            Assert.True(container.LoadByGUID("guid-ou-old"));
            // The old row stored UserPermissions as 1, and it must still read back as
            // ContainerPermission.ReadPasswords after the upgrade.
            Assert.Equal(ContainerPermission.ReadPasswords, UserContainer.GetUserPermissionsByContainer(1, container.ContainerID));
            // Permissions written through an update set need the column version 2 added.
            Assert.True(UserContainer.UpdatePermissions(container.ContainerID, false, false, new Dictionary<long, ContainerPermission> { { 1, ContainerPermission.ExpirePasswords } }));
            Assert.Equal(ContainerPermission.ExpirePasswords, UserContainer.GetUserPermissionsByContainer(1, container.ContainerID));
        }
    }
}
