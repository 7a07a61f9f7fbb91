/*
 * Runs the historyreport program end to end and checks the CSV, PDF or RTF file it writes and its
 * exit code. xUnit builds a new instance per test. Each instance gets a fresh temp folder and a
 * random marker. The constructor records the highest HistoryLog id and inserts two marked rows.
 * Dispose deletes every row above that id, then the folder. Tests start historyreport.exe under
 * mono with a format, an output path and options, and find their own rows in the output by the
 * marker.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using zentenix.lapsui.db.common;
using zentenix.lapsui.db.LAPSDB.History;

namespace historyreport.Tests
{
    /// <summary>
    /// Runs historyreport.exe with mono on history rows the test adds to the shared database in the
    /// data folder (created when missing); the rows are removed again.
    /// </summary>
    public class ReportTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "historyreport.tests." + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Appended to every message the test inserts, so assertions match only this instance's
        /// rows among whatever history the shared database already holds.
        /// </summary>
        private readonly string mark = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Highest LogID before the inserts. IFNULL makes it 0 on an empty table, and Dispose then
        /// deletes every row.
        /// </summary>
        private readonly long lastLog;

        public ReportTests()
        {
            Directory.CreateDirectory(dir);
            // The tables are created or checked before any query runs; the test fails at once if
            // this returns false.
            Assert.True(DatabaseSettings.CheckDatabaseTables("zentenix.lapsui.db"));
            lastLog = Scalar("SELECT IFNULL(MAX(LogID), 0) FROM HistoryLog");
            // Holds a tag and an HTML entity: the CSV test expects the report to show this message
            // as plain text, with the tags dropped and the entity shown as a slash.
            Insert(HistoryAction.Read, "plainuser", "10.0.0.15", $"Read the password for <strong>WS-FIN01</strong> in Finance&#x2F;Workstations {mark}");
            // A null username and quotes in the message: the CSV line is expected to show the user
            // as Unknown and the message quoted, with its quotes doubled.
            Insert(HistoryAction.Reset, null, "192.168.100.200", $"Reset \"SRV-APP01\", then read it {mark}");
        }

        public void Dispose()
        {
            // Scalar is used here only to run the DELETE; its result is ignored.
            Scalar($"DELETE FROM HistoryLog WHERE LogID > {lastLog}");
            Directory.Delete(dir, true);
        }

        private static long Scalar(string sql)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            using (var cmd = new SQLiteCommand(sql, connection))
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        private static void Insert(HistoryAction action, string username, string ip, string message)
        {
            using (SQLiteConnection connection = DatabaseSettings.GetConnection())
            using (var cmd = new SQLiteCommand("INSERT INTO HistoryLog (Timestamp, Action, Username, IPAddr, Message) VALUES ($ts, $action, $user, $ip, $msg)", connection))
            {
                // Timestamp is stored as DateTime ticks taken in UTC.
                cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.Ticks);
                // The enum is stored as its integer value.
                cmd.Parameters.AddWithValue("$action", (long)action);
                cmd.Parameters.AddWithValue("$user", username);
                cmd.Parameters.AddWithValue("$ip", ip);
                cmd.Parameters.AddWithValue("$msg", message);
                cmd.ExecuteNonQuery();
            }
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            // Each argument is wrapped in double quotes, so output paths with spaces stay one
            // argument.
            var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "historyreport.exe")}\" {string.Join(" ", args.Select(a => "\"" + a + "\""))}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before waiting, so a full pipe cannot stall
                // the child while the test waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                // Fails the test if the process has not exited within two minutes.
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Decodes one byte per character, so the binary parts of a PDF give no decoding errors and
        /// ASCII markers such as the MediaBox can be searched.
        /// </summary>
        private static string Latin1(string file) => System.Text.Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(file));

        [Fact]
        public void Csv_OneEscapedLinePerEntry()
        {
            string file = Path.Combine(dir, "history.csv");
            // A third row, added only in this test: a plain message that contains quotes.
            Insert(HistoryAction.Read, "plainuser", "10.0.0.16", $"Read \"WS-FIN02\" {mark}");
            Assert.Equal(0, Run("csv", file).ExitCode);

            string[] lines = File.ReadAllLines(file);
            // The header fixes the column order that the EndsWith checks below rely on.
            Assert.Equal("Time,Action,User,IP Address,Message", lines[0]);
            // Lines are matched on their ending because the time and action columns come first and
            // are not checked.
            Assert.Contains(lines, l => l.EndsWith($",plainuser,10.0.0.15,Read the password for WS-FIN01 in Finance/Workstations {mark}"));
            Assert.Contains(lines, l => l.EndsWith($",Unknown,192.168.100.200,\"Reset \"\"SRV-APP01\"\", then read it {mark}\""));
            Assert.Contains(lines, l => l.EndsWith($",plainuser,10.0.0.16,\"Read \"\"WS-FIN02\"\" {mark}\""));
        }

        [Fact]
        public void Pdf_PaperSizeAndOrientation()
        {
            string portrait = Path.Combine(dir, "a4.pdf"), landscape = Path.Combine(dir, "a3.pdf");
            Assert.Equal(0, Run("pdf", portrait).ExitCode);
            Assert.Equal(0, Run("pdf", landscape, "/paper:a3", "/landscape").ExitCode);

            Assert.StartsWith("%PDF-", Latin1(portrait));
            // 595 by 842 points is A4 portrait, the result when no paper option is given.
            Assert.Contains("/MediaBox [0 0 595 842]", Latin1(portrait));
            // A3 landscape puts the long side across: 1190 points wide, 842 high.
            Assert.Contains("/MediaBox [0 0 1190 842]", Latin1(landscape));
        }

        [Fact]
        public void Rtf_TableOfEntriesOnThePageAsked()
        {
            string file = Path.Combine(dir, "history.rtf");
            Assert.Equal(0, Run("rtf", file, "/paper:letter", "/landscape").ExitCode);

            string rtf = File.ReadAllText(file);
            Assert.StartsWith(@"{\rtf1", rtf);
            // Letter in twips, turned to landscape: 11 in × 1440 = 15840 wide, 8.5 in × 1440 =
            // 12240 high.
            Assert.Contains(@"\paperw15840\paperh12240", rtf);
            Assert.Contains(@"\landscape", rtf);
            // The message is expected to end a table cell, closed by } and then \cell.
            Assert.Contains($@"Read the password for WS-FIN01 in Finance/Workstations {mark}}}\cell", rtf);
            Assert.EndsWith(@"\row\pard}", rtf);
        }

        [Fact]
        public void DateOption_StampsTheFileName_UnknownOptionsStop()
        {
            // /date replaces the given name with a stamped one; Single also proves that no
            // unstamped file was written.
            Assert.Equal(0, Run("csv", Path.Combine(dir, "history.csv"), "/date").ExitCode);
            Assert.Matches(@"^history-\d{6}-\d{6}\.csv$", Path.GetFileName(Directory.GetFiles(dir).Single()));

            var wrong = Run("csv", Path.Combine(dir, "other.csv"), "/paper:a9");
            Assert.Equal(1, wrong.ExitCode);
            Assert.Contains("Unknown argument: /paper:a9", wrong.Output);
            // Still only the stamped file: the unknown option stopped the run before any output
            // was written.
            Assert.Single(Directory.GetFiles(dir));
        }
    }
}
