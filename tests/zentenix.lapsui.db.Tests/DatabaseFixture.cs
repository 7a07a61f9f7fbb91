using System;
using System.IO;
using Xunit;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.Tests
{
    /// <summary>
    /// One new database file in a temp folder, created the way the service creates it, shared by
    /// the tests of the "Database" collection; the folder is removed afterwards.
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "lapsuidb-" + Guid.NewGuid().ToString("N"));
        public string DatabaseFile => Path.Combine(Folder, "overlaps.sqlite");
        public bool Created { get; }

        public DatabaseFixture()
        {
            Directory.CreateDirectory(Folder);
            Use();
            Created = DatabaseSettings.CheckDatabaseTables(DatabaseAssembly);
        }

        public const string DatabaseAssembly = "zentenix.lapsui.db";

        public void Use()
        {
            DatabaseSettings.SetDatabaseFilename(DatabaseFile);
        }

        public void Dispose()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Database")]
    public class DatabaseCollection : ICollectionFixture<DatabaseFixture>
    {
    }
}
