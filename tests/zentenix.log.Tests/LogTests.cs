/*
 * Tests the static Log. Each test initializes it with a folder and a file name, writes lines at
 * several categories, and reads the file back after a flush. Log holds shared static state, so
 * every test stops it before deleting its files. The second test shows that the level filter also
 * depends on the age of a marker file in the log folder.
 */
using System;
using System.IO;
using Xunit;
using zentenix.log;

namespace zentenix.log.Tests
{
    public class LogTests
    {
        /// <summary>
        /// Flushing first makes sure every queued line is in the file. The file is opened with
        /// ReadWrite and Delete sharing because the logger may still hold it open.
        /// </summary>
        private static string ReadLog(string path)
        {
            Log.Flush();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        [Fact]
        public void Initialize_WritesLinesToTheDataFolder()
        {
            // A bare name given to Initialize is expected to land under the machine-wide
            // application data folder, inside a vendor folder and then that name.
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Fabrikam Works", "OVERLAPS");
            string file = Path.Combine(dataFolder, "zentenix.log.tests.log");
            // The old file is removed first, so the checks only see lines from this run.
            if (File.Exists(file)) File.Delete(file);

            Log.Initialize("OVERLAPS", "zentenix.log.tests.log");
            Log.Write("one argument line");
            // The category comes before the format arguments, so "formatted {0}" with 42 gives
            // "formatted 42".
            Log.Write("formatted {0}", LogCat.ERROR, 42);
            // Both the formatted message and the exception's own message "boom" are expected in
            // the output.
            Log.WriteException("failure in {0}", new InvalidOperationException("boom"), "test");

            string text = ReadLog(file);
            Log.Stop();
            File.Delete(file);

            // A Write with only a message defaults to INFO, shown padded as "[INFO ]".
            Assert.Contains("[INFO ] one argument line", text);
            Assert.Contains("formatted 42", text);
            Assert.Contains("failure in test", text);
            Assert.Contains("boom", text);
        }

        [Fact]
        public void SetLogLevel_KeepsVerboseOnlyWhileThePatchMarkerIsFresh()
        {
            // A rooted path is used as the log folder itself, and a unique name keeps test runs
            // apart.
            string dir = Path.Combine(Path.GetTempPath(), "zentenix.log.tests." + Guid.NewGuid().ToString("N"));
            Log.Initialize(dir, "level.log");
            string marker = Path.Combine(dir, ".init");
            string file = Path.Combine(dir, "level.log");
            try
            {
                // While the marker is fresh, SetLogLevel(Warning) still lets Info lines through.
                File.WriteAllText(marker, "");
                Log.SetLogLevel(LogCat.Warning);
                Log.Write("kept while patch is new", LogCat.Info);

                // Backdating the marker by 8 days puts it outside the window, so the Warning level
                // now drops Info lines.
                File.SetLastWriteTimeUtc(marker, DateTime.UtcNow.AddDays(-8));
                Log.SetLogLevel(LogCat.Warning);
                Log.Write("dropped after patch window", LogCat.Info);
                Log.Write("warning still written", LogCat.WARN);

                Log.SetLogLevel(LogCat.Error);
                Log.Write("warning dropped at error level", LogCat.WARN);
                Log.Write("error written at error level", LogCat.ERROR);

                string text = ReadLog(file);
                Assert.Contains("kept while patch is new", text);
                Assert.DoesNotContain("dropped after patch window", text);
                Assert.Contains("warning still written", text);
                Assert.DoesNotContain("warning dropped at error level", text);
                Assert.Contains("error written at error level", text);
                // The expired marker is expected to have been deleted by SetLogLevel.
                Assert.False(File.Exists(marker));
            }
            finally
            {
                Log.Stop();
                Directory.Delete(dir, true);
            }
        }
    }
}
