/*
 * Checks that the fixture's new database has every table and view declared through DatabaseAttr,
 * each at its declared version, and that a second schema check succeeds. It also checks that a
 * stored DateTime reads back with its milliseconds.
 */
using System;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using Xunit;
using zentenix.lapsui.db.common;

namespace zentenix.lapsui.db.Tests
{
    [Collection("Database")]
    public class SchemaTests
    {
        private readonly DatabaseFixture _fixture;

        public SchemaTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
            // Points DatabaseSettings at the shared fixture file before any test runs.
            fixture.Use();
        }

        [Fact]
        public void NewDatabaseHasEveryTableAndViewAtItsVersion()
        {
            Assert.True(_fixture.Created);

            // Types carrying DatabaseAttr are collected from the settings assembly and from the
            // assembly that the fixture created its tables from.
            var marked = new[] { typeof(DatabaseSettings).Assembly, Assembly.Load(DatabaseFixture.DatabaseAssembly) }
                .SelectMany(a => a.GetTypes())
                .Select(t => new { Type = t, Attr = t.GetCustomAttribute<DatabaseAttr>() })
                .Where(t => t.Attr != null).ToList();
            // Requires more than 30 marked types, so the test fails rather than passing on a
            // near-empty list if the type scan finds almost nothing.
            Assert.True(marked.Count > 30);

            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            {
                foreach (var t in marked)
                {
                    // An empty TableName falls back to the type's own name.
                    string name = String.IsNullOrWhiteSpace(t.Attr.TableName) ? t.Type.Name : t.Attr.TableName;
                    bool exists = t.Attr.ObjectType == DatabaseAttr.DatabaseObjectType.View
                        ? DatabaseSettings.ViewExists(connection, name)
                        : DatabaseSettings.TableExists(connection, name);
                    Assert.True(exists, name);
                    // Each object's version in the database must equal the version on its
                    // attribute.
                    Assert.Equal(t.Attr.Version, common.DatabaseConfig.DBVersioning.GetCurrentVersion(connection, name));
                }
            }

            // A second check on an up-to-date database changes nothing and succeeds.
            Assert.True(DatabaseSettings.CheckDatabaseTables(DatabaseFixture.DatabaseAssembly));
        }

        [Fact]
        public void StoredTimesReadBackWithTheirMilliseconds()
        {
            // 120 ms is part of the value, so both conversions must keep the milliseconds for the
            // round trip to compare equal.
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9, 120, DateTimeKind.Utc);
            Assert.Equal(when, DatabaseSettings.DBStringToDateTime(DatabaseSettings.DateTimeToDBString(when)));
            Assert.Equal(when, DatabaseSettings.DBStringToDateTimeNull(DatabaseSettings.DateTimeToDBString(when)));
        }
    }
}
