/*
 * Checks the typed settings store behind SystemSettings against the shared test database. A value
 * written under one type reads back only through the getter for that type, and SetDefault only
 * fills keys that are missing. Array values are replaced as a whole and keep their order. A backup
 * copies the live rows without them showing up as current settings. The constructor points the
 * store at the fixture's database before each test, and rows written here stay in that file for
 * later tests in the collection.
 */
using System;
using System.Linq;
using Xunit;
using zentenix.lapsui.db.common.Settings;

namespace zentenix.lapsui.db.Tests
{
    /// <summary>
    /// Tests in the Database collection share one DatabaseFixture, and xUnit runs them one after
    /// another, so no other class repoints the static store while a test here is running.
    /// </summary>
    [Collection("Database")]
    public class SystemSettingsTests
    {
        public SystemSettingsTests(DatabaseFixture fixture)
        {
            // If the fixture could not create its database, every test here fails at once instead
            // of failing later on a missing table.
            Assert.True(fixture.Created);
            fixture.Use();
        }

        [Fact]
        public void TypedValuesReadBackOnlyAsTheirOwnType()
        {
            DateTime when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            Assert.True(SystemSettings.SetValue("Test", "Name", "value"));
            Assert.True(SystemSettings.SetValue("Test", "Count", 42));
            Assert.True(SystemSettings.SetValue("Test", "Big", 1L << 40));
            Assert.True(SystemSettings.SetValue("Test", "On", true));
            Assert.True(SystemSettings.SetValue("Test", "When", when));
            Assert.True(SystemSettings.SetValue("Test", "Key", new byte[] { 1, 2, 3 }));
            Assert.True(SystemSettings.SetValue("Test", "Kind", DayOfWeek.Friday));

            Assert.Equal("value", SystemSettings.GetString("Test", "Name"));
            Assert.Equal(42, SystemSettings.GetInt32("Test", "Count"));
            Assert.Equal(1L << 40, SystemSettings.GetInt64("Test", "Big"));
            Assert.True(SystemSettings.GetBoolean("Test", "On"));
            // Ticks are compared so the result does not depend on the Kind of the returned
            // DateTime: the stored UTC instant must come back to the same 100 ns tick.
            Assert.Equal(when.Ticks, SystemSettings.GetDateTime("Test", "When", DateTime.MinValue).Ticks);
            Assert.Equal(new byte[] { 1, 2, 3 }, SystemSettings.GetBinary("Test", "Key"));
            Assert.Equal(DayOfWeek.Friday, SystemSettings.GetEnum("Test", "Kind", DayOfWeek.Monday));
            Assert.True(SystemSettings.GetBooleans("Test")["On"]);

            // A value stored under another type is not returned; the default is.
            Assert.Equal("fallback", SystemSettings.GetString("Test", "Count", "fallback"));
            // 1L << 40 is 1099511627776, but what matters here is the stored type: an Int64 entry
            // is never read by GetInt32, so the default 7 comes back.
            Assert.Equal(7, SystemSettings.GetInt32("Test", "Big", 7));

            // A default leaves an existing value alone and fills in a missing one.
            Assert.True(SystemSettings.SetDefault("Test", "Count", 5));
            Assert.True(SystemSettings.SetDefault("Test", "Fresh", 5));
            Assert.Equal(42, SystemSettings.GetInt32("Test", "Count"));
            Assert.Equal(5, SystemSettings.GetInt32("Test", "Fresh"));

            Assert.True(SystemSettings.ClearValue("Test", "Name"));
            Assert.Null(SystemSettings.GetString("Test", "Name"));
        }

        [Fact]
        public void ArraysReplaceTheirElementsInOrder()
        {
            // The params overload stores all three strings as one array value, and GetArrayValues
            // must return them as c, a, b, in the order given rather than sorted.
            Assert.True(SystemSettings.SetValue("Arrays", "Paths", "c", "a", "b"));
            Assert.Equal(new[] { "c", "a", "b" }, SystemSettings.GetArrayValues("Arrays", "Paths"));

            Assert.True(SystemSettings.SetValue("Arrays", "Paths", new[] { "z" }));
            Assert.Equal(new[] { "z" }, SystemSettings.GetArrayValues("Arrays", "Paths"));

            // Writing an empty array still succeeds and leaves no elements, so the earlier z is
            // not kept.
            Assert.True(SystemSettings.SetValue("Arrays", "Paths", new string[0]));
            Assert.Empty(SystemSettings.GetArrayValues("Arrays", "Paths"));
        }

        [Fact]
        public void BackupCopiesLiveRowsWithoutShowingThem()
        {
            SystemSettings.SetValue("Backup", "Kept", "before");
            // At least one live row exists at this point, so Backup's result (the number of rows
            // it copied) can be compared with this count.
            int live = SystemSettings.GetCurrentSettings().Count;

            Assert.Equal(live, SystemSettings.Backup());
            SystemSettings.SetValue("Backup", "Kept", "after");

            // The backup copies do not add to GetCurrentSettings, and the later write changes only
            // the live Kept row.
            Assert.Equal(live, SystemSettings.GetCurrentSettings().Count);
            Assert.Equal("after", SystemSettings.GetString("Backup", "Kept"));
            // Backups newer than the cut-off stay.
            Assert.Equal(0, SystemSettings.RemoveLegacyBackups(7));
            // A cut-off of -1 makes every backup just taken older than the cut-off, so all of them
            // are removed and their number equals the live count.
            Assert.Equal(live, SystemSettings.RemoveLegacyBackups(-1));
        }
    }
}
