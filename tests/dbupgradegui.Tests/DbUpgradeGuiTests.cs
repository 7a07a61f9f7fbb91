using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;
using zentenix.lapsui.configuration;
using zentenix.lapsui.db.common;

namespace dbupgradegui.Tests
{
    /// <summary>
    /// An X display for the window: the one DISPLAY names, else an Xvfb started here.
    /// </summary>
    public class DisplayFixture : IDisposable
    {
        private readonly Process _xvfb;
        public string Display { get; } = Environment.GetEnvironmentVariable("DISPLAY");

        public DisplayFixture()
        {
            if (!String.IsNullOrEmpty(Display))
                return;
            Display = ":" + (150 + Process.GetCurrentProcess().Id % 100);
            _xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display) { UseShellExecute = false });
            for (int i = 0; i < 50 && !File.Exists("/tmp/.X11-unix/X" + Display.Substring(1)); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            if (_xvfb != null && !_xvfb.HasExited)
                _xvfb.Kill();
        }
    }

    /// <summary>
    /// Runs dbupgradegui.exe with mono in its automatic modes on the shared database in the data
    /// folder, the one the service and the tools use; its tables are made first.
    /// </summary>
    public class DbUpgradeGuiTests : IClassFixture<DisplayFixture>
    {
        private static readonly string DataFolder = Common.GetConfigurationDirectory();
        private readonly DisplayFixture _display;

        public DbUpgradeGuiTests(DisplayFixture display)
        {
            _display = display;
            DatabaseSettings.SetDatabaseFilename(Path.Combine(DataFolder, "overlaps.sqlite"));
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
        }

        private (int ExitCode, TimeSpan Took, string Log) Run(string arguments)
        {
            string logFile = Path.Combine(DataFolder, "dbupgrade.log");
            long logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dbupgradegui.exe")}\" {arguments}") { UseShellExecute = false };
            start.EnvironmentVariables["DISPLAY"] = _display.Display;
            Stopwatch watch = Stopwatch.StartNew();
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(120000));
                using (FileStream log = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    log.Seek(logStart, SeekOrigin.Begin);
                    return (process.ExitCode, watch.Elapsed, new StreamReader(log).ReadToEnd());
                }
            }
        }

        [Fact]
        public void Apply_UpdatesTheDatabaseAndEndsWithCode0()
        {
            DateTime before = DateTime.Now.AddSeconds(-1);

            var result = Run("/apply");

            Assert.Equal(0, result.ExitCode);
            // The existing database is backed up before its tables are checked.
            Assert.True(File.GetLastWriteTime(Path.Combine(DataFolder, "overlaps.backup.sqlite")) >= before);
            Assert.Contains("Process ending with return code 0.", result.Log);
        }

        [Fact]
        public void ApplyPause_WaitsAfterAFailureThenEndsWithCode2()
        {
            // A folder where the backup file belongs makes the backup, and so the update, fail.
            string backup = Path.Combine(DataFolder, "overlaps.backup.sqlite");
            string kept = backup + ".kept";
            Run("/apply");
            File.Move(backup, kept);
            Directory.CreateDirectory(backup);
            try
            {
                var result = Run("/apply /pause");

                Assert.Equal(2, result.ExitCode);
                Assert.True(result.Took >= TimeSpan.FromSeconds(3));
                Assert.Contains("Failed to backup the database", result.Log);
            }
            finally
            {
                Directory.Delete(backup);
                File.Move(kept, backup);
            }
        }
    }
}
