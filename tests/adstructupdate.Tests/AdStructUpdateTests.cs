using System;
using System.Diagnostics;
using System.IO;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.common.Settings;
using zentenix.lapsui.db.LAPSDB.ActiveDirectory;

namespace adstructupdate.Tests
{
    /// <summary>
    /// Runs adstructupdate.exe with mono against the Samba test domain (127.0.0.1:389,
    /// stubs/ad/testdomain.sh). The tool writes to the shared database in the data folder, as the
    /// service does; its tables are made first, as dbupgradegui makes them.
    /// </summary>
    public class AdStructUpdateTests
    {
        public AdStructUpdateTests()
        {
            // The service's first start makes the data folder; on a new machine it does not exist yet.
            Directory.CreateDirectory(Common.GetConfigurationDirectory());
            DatabaseSettings.SetDatabaseFilename(Path.Combine(Common.GetConfigurationDirectory(), "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
        }

        private static (int ExitCode, string Output) Run(string arguments)
        {
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "adstructupdate.exe")}\" {arguments}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output);
            }
        }

        private static DateTime LastUpdate() => SystemSettings.GetDateTime("ActiveDirectory", "LastUpdate", DateTime.MinValue);

        [Fact]
        public void Scan_WritesTheDirectoryContainersToTheDatabase()
        {
            DateTime before = DateTime.Now.AddSeconds(-1);

            var result = Run("/y /u adminuser@test.lan /p Admin#User2024");

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Updating database.", result.Output);
            Assert.Contains("Process completed.", result.Output);
            Assert.True(ADContainer.GetContainerIDFromDistinguishedName("OU=Finance,OU=Workstations,DC=test,DC=lan") > 0);
            Assert.True(ADContainer.GetContainerIDFromDistinguishedName("OU=Servers,DC=test,DC=lan") > 0);
            Assert.True(LastUpdate() >= before);
        }

        [Fact]
        public void WrongPassword_StopsBeforeTheDatabaseWithExitCode1()
        {
            DateTime before = LastUpdate();

            var result = Run("--confirm --username adminuser@test.lan --password Wrong#Pass1");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Failed to get root Active Directory object.", result.Output);
            Assert.DoesNotContain("Updating database.", result.Output);
            Assert.Equal(before, LastUpdate());
        }
    }
}
