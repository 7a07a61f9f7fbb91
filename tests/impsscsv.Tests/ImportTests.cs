/*
 * Runs the impsscsv import program against the test directory and the shared database, and checks
 * which self-service rows it writes. The constructor records the highest User and SelfService ids.
 * Assignments and Dispose look only at rows above those ids that belong to the four seeded account
 * names, so rows of other accounts are neither read nor deleted. Run writes the CSV text to a
 * fresh file in the temp folder and passes the bind account to the child through environment
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;
using zentenix.lapsui.db.common;

namespace impsscsv.Tests
{
    /// <summary>
    /// Runs impsscsv.exe with mono against the Samba test domain (stubs/ad/testdomain.sh) and the
    /// shared database in the data folder, which it creates when missing. Rows the tests add are
    /// removed again.
    /// </summary>
    public class ImportTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "impsscsv.tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Highest ids before the test, or 0 on an empty table; later queries look only above them.
        /// </summary>
        private readonly long lastUser, lastSelfService;

        public ImportTests()
        {
            Directory.CreateDirectory(dir);
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            lastUser = Scalar("SELECT IFNULL(MAX(UserID), 0) FROM User");
            lastSelfService = Scalar("SELECT IFNULL(MAX(SelfServiceID), 0) FROM SelfService");
        }

        public void Dispose()
        {
            // SelfService rows are deleted first, while their User rows still exist for the Seeded
            // subquery to match them.
            Scalar($"DELETE FROM SelfService WHERE SelfServiceID > {lastSelfService} AND {Seeded}; DELETE FROM User WHERE UserID > {lastUser} AND {Seeded}");
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// A UserID filter shared by Dispose and Assignments; in Dispose it applies unqualified to
        /// both tables.
        /// </summary>
        private const string Seeded = "UserID IN (SELECT UserID FROM User WHERE Username IN ('plainuser', 'adminuser', 'nesteduser', 'Finance-Helpdesk'))";

        private static long Scalar(string sql)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            using (var cmd = new SQLiteCommand(sql, connection))
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        /// <summary>Self-service computers added by the test: "user computer container group-flag" lines.</summary>
        private List<string> Assignments()
        {
            var list = new List<string>();
            // The query below reads Settings & 1, the lowest settings bit as 0 or 1; the tests
            // expect 1 only for the group entry.
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            using (var cmd = new SQLiteCommand($"SELECT User.Username, Hostname, ContainerDistinguishedName, User.Settings & 1 FROM SelfService JOIN User ON User.UserID = SelfService.UserID WHERE SelfServiceID > {lastSelfService} AND SelfService.{Seeded} ORDER BY User.Username, Hostname", connection))
            using (SQLiteDataReader reader = cmd.ExecuteReader())
                while (reader.Read()) list.Add($"{reader.GetString(0)} {reader.GetString(1)} {reader.GetString(2)} {reader.GetInt64(3)}");
            // SQLite's default binary ordering puts uppercase before lowercase, so
            // Finance-Helpdesk sorts before adminuser, and the expected arrays rely on that.
            return list;
        }

        /// <summary>Runs impsscsv on a file holding the given lines, bound as the logged-on account.</summary>
        private (int ExitCode, string Output) Run(string csv, params string[] options)
        {
            string file = Path.Combine(dir, Guid.NewGuid().ToString("N") + ".csv");
            // WriteAllText without an encoding writes UTF-8 with no byte order mark.
            File.WriteAllText(file, csv);
            // Options are joined as they are, without the quotes that the file path gets.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "impsscsv.exe")}\" \"{file}\" {string.Join(" ", options)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // The bind account reaches the child only through its environment.
            start.EnvironmentVariables["LDAP_USER"] = "Administrator@test.lan";
            start.EnvironmentVariables["LDAP_PASSWORD"] = "Test#Admin2024";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void Import_WritesUsersGroupsAndTheirComputers()
        {
            // A comment line, a header line and a blank line precede three entries; the last entry
            // names a group rather than a user.
            var result = Run("# self service\nComputer,Username\n\nWS-FIN01,plainuser\nSRV-APP01,adminuser\nWS-LEGACY01,Finance-Helpdesk\n");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Looking up computers...", result.Output);
            Assert.Contains("Result: AllSucceeded", result.Output);
            // Each computer is expected with the container of its directory object, and the group
            // entry with settings bit 1.
            Assert.Equal(new[]
            {
                "Finance-Helpdesk WS-LEGACY01 OU=Workstations,DC=test,DC=lan 1",
                "adminuser SRV-APP01 OU=Servers,DC=test,DC=lan 0",
                "plainuser WS-FIN01 OU=Finance,OU=Workstations,DC=test,DC=lan 0",
            }, Assignments());
        }

        [Fact]
        public void UnknownName_NothingIsWritten()
        {
            // The first line is valid and the second names an unknown user: exit code 2, and the
            // empty Assignments check at the end shows the valid line was not written either.
            var user = Run("plainuser,WS-FIN01\nnosuchuser,WS-FIN02\n");
            Assert.Equal(2, user.ExitCode);
            Assert.Contains("User not found: nosuchuser", user.Output);
            Assert.Contains("Result: SomeUserChecksFailed", user.Output);

            var computer = Run("plainuser,WS-FIN01\nplainuser,WS-NOPE99\n");
            Assert.Equal(2, computer.ExitCode);
            Assert.Contains("Computer not found: WS-NOPE99", computer.Output);
            Assert.Contains("Result: SomeComputerChecksFailed", computer.Output);

            // Neither run wrote anything, so one failed check keeps the whole file from being
            // imported.
            Assert.Empty(Assignments());
        }

        [Fact]
        public void DistinguishedNames_AreGuessedAndLookedUp()
        {
            // The computer is given as a quoted distinguished name, so its commas stay inside one
            // field.
            var result = Run("nesteduser,\"CN=WS-FIN03,OU=Finance,OU=Workstations,DC=test,DC=lan\"\n");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(new[] { "nesteduser WS-FIN03 OU=Finance,OU=Workstations,DC=test,DC=lan 0" }, Assignments());
        }

        [Fact]
        public void SyncMode_ReplacesTheUsersOldComputers()
        {
            // Two plain runs add to the user's computers instead of replacing them.
            Assert.Equal(0, Run("plainuser,WS-FIN01\n").ExitCode);
            Assert.Equal(0, Run("plainuser,WS-FIN02\n").ExitCode);
            Assert.Equal(2, Assignments().Count);

            // With /sync, only the computers named in this file remain for the user.
            Assert.Equal(0, Run("plainuser,WS-FIN03\n", "/sync").ExitCode);
            Assert.Equal(new[] { "plainuser WS-FIN03 OU=Finance,OU=Workstations,DC=test,DC=lan 0" }, Assignments());
        }
    }
}
