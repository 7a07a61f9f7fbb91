/*
 * Appends timestamped audit lines to one text file per local calendar day in the configured
 * history directory, and lists, reads and prunes those files. Every public method reads the
 * history path from global configuration and throws NullReferenceException when it is blank. The
 * string WriteEntry and ReadFile share one static lock, and writers wait at most 500 ms for it.
 * The typed WriteEntry overload and both WriteSecurityMessage overloads only build a prefixed
 * message and pass it to the string WriteEntry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using zentenix.log;

namespace zentenix.lapsui.service.History
{
    [Obsolete]
    static class HistoryFile
    {
        private const string FILE_EXTENSION = ".hist";

        /// <summary>
        /// Static, so one lock covers every day's file for all threads in the process.
        /// </summary>
        private static readonly object _fileLock = new object();

        /// <summary>
        /// Two-digit year, month and day; GetFilename, ReadFile and GetFiles all rely on this one
        /// format to map dates to file names.
        /// </summary>
        public const string FILENAME_FORMAT = "yy-MM-dd";

        /// <summary>
        /// Builds today's file path from the local clock and creates the history directory on first
        /// use, so writes move to a new file at local midnight.
        /// </summary>
        static string GetFilename()
        {
            string path = Config.ConfigurationFile.Global.Site.HistoryPath;

            if (string.IsNullOrWhiteSpace(path))
                throw new NullReferenceException("No history path.");

            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            return Path.Combine(path, DateTime.Now.ToString(FILENAME_FORMAT) + FILE_EXTENSION);
        }


        /// <summary>
        /// Writes a history entry to the appropriate history file.
        /// </summary>
        public static void WriteEntry(string content)
        {
            // Prefixes the local time of day to the millisecond, e.g. 14:15:00.000 followed by a
            // colon and the message.
            content = $@"{DateTime.Now.ToString("HH:mm:ss.fff")}: {content}";

            bool acquiredLock = false;
            try
            {
                // Waits up to 500 ms; acquiredLock reports whether the lock was taken, and the
                // finally block releases it only in that case.
                Monitor.TryEnter(_fileLock, 500, ref acquiredLock);

                if (acquiredLock)
                {
                    // Opens the file in append mode for every entry, so each call adds exactly one
                    // line and the first write of a day creates that day's file.
                    using (TextWriter w = new StreamWriter(GetFilename(), true, Encoding.UTF8))
                    {
                        w.WriteLine(content);
                        w.Flush();
                    }
                }
                else
                {
                    // On timeout the entry never reaches the history file; its full text goes to
                    // the application log as a warning instead.
                    Log.Write("Timed out waiting for history file lock to clear. Content was: \"{0}\".", LogCat.Warning, content);
                }
            }
            finally
            {
                if (acquiredLock)
                    Monitor.Exit(_fileLock);
            }
        }


        public static void WriteEntry(string username, string computerHostname, EntryType type)
        {
            switch (type)
            {
                case EntryType.ReadPassword:
                    WriteEntry(string.Format("[READ] User '{0}' read the password of the computer {1}.", username, computerHostname));
                    break;

                case EntryType.ResetPassword:
                    WriteEntry(string.Format("[RESET] User '{0}' reset the password of the computer {1}.", username, computerHostname));
                    break;

                case EntryType.LoggedIn:
                    WriteEntry(string.Format("[LOGIN] User '{0}' logged in.", username));
                    break;

                case EntryType.LoggedOut:
                    WriteEntry(string.Format("[LOGOUT] User '{0}' logged out.", username));
                    break;
            }
        }

        public static void WriteSecurityMessage(string username, string message)
        {
            WriteEntry(string.Format(@"[SECURITY] User '{0}': {1}", username, message));
        }

        /// <summary>
        /// message is a composite format string filled from p, so literal braces in it must be
        /// doubled; the two-argument overload inserts message unformatted.
        /// </summary>
        public static void WriteSecurityMessage(string username, string message, params object[] p)
        {
            WriteEntry(string.Format(@"[SECURITY] User '{0}': {1}", username, string.Format(message, p)));
        }

        /// <summary>
        /// Retrieves all history entry files.
        /// </summary>
        /// <returns>Array of <seealso cref="System.DateTime"/>, confirmed to exist, sorted by creation date descending.</returns>
        public static DateTime[] GetFiles()
        {
            // Returns null when the directory is missing or holds no .hist files, but an empty
            // array when files exist and none of their names parse as a date.
            string path = Config.ConfigurationFile.Global.Site.HistoryPath;

            if (string.IsNullOrWhiteSpace(path))
                throw new NullReferenceException("No history path.");

            if (!Directory.Exists(path))
                return null;

            DirectoryInfo dir = new DirectoryInfo(path);
            // Orders by file creation time, newest first, rather than by the date in the name, and
            // strips the extension so each name can be parsed with FILENAME_FORMAT.
            string[] files = dir.GetFiles("*.hist", SearchOption.TopDirectoryOnly).OrderByDescending(p => p.CreationTime).Select(p => Path.GetFileNameWithoutExtension(p.Name)).ToArray();

            if (files == null || files.Length == 0)
                return null;

            List<DateTime> retVal = new List<DateTime>();

            foreach (string s in files)
            {
                if (DateTime.TryParseExact(s, FILENAME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                {
                    retVal.Add(d.Date);
                }
            }

            return retVal.ToArray();
        }

        /// <summary>
        /// Obtains the specified file for the given date.
        /// </summary>
        /// <param name="fileDate">Date of history file</param>
        /// <returns>Contents of the history file split into lines</returns>
        public static string[] ReadFile(DateTime fileDate)
        {
            string path = Config.ConfigurationFile.Global.Site.HistoryPath;

            if (string.IsNullOrWhiteSpace(path))
                throw new NullReferenceException("No history path.");

            if (!Directory.Exists(path))
                return null;

            string fileName = Path.Combine(path, fileDate.ToString(FILENAME_FORMAT) + FILE_EXTENSION);

            if (!File.Exists(fileName))
                return null;

            bool acquiredLock = false;
            try
            {
                Monitor.TryEnter(_fileLock, ref acquiredLock);
                return File.ReadAllLines(fileName, Encoding.UTF8);
            }
            finally
            {
                if (acquiredLock)
                    Monitor.Exit(_fileLock);
            }
        }

        /// <summary>
        /// Clears aged history files out of the directory.
        /// </summary>
        /// <param name="maxDays">Max number of days between last write time of file and <see cref="DateTime.Now"/></param>
        /// <returns>List of deleted files.</returns>
        public static IReadOnlyList<string> ClearAgedFiles(int maxDays)
        {
            string path = Config.ConfigurationFile.Global.Site.HistoryPath;

            if (string.IsNullOrWhiteSpace(path))
                throw new NullReferenceException("No history path.");

            if (!Directory.Exists(path))
                return null;

            DirectoryInfo dir = new DirectoryInfo(path);
            // Keeps files where strictly more than maxDays days have passed since the last write;
            // with maxDays 7, a file last written 7 days and one minute ago is deleted.
            FileInfo[] files = dir.GetFiles("*.hist", SearchOption.TopDirectoryOnly).Where(p => (DateTime.Now - p.LastWriteTime) > new TimeSpan(maxDays, 0, 0, 0)).ToArray();

            if (files == null || files.Length == 0)
                return null;

            List<string> retVal = new List<string>();

            // A file whose deletion throws is skipped and left out of the result, so the list
            // holds only files actually deleted; null means none qualified.
            foreach (FileInfo i in files)
            {
                try
                {
                    string s = i.FullName;

                    File.Delete(s);
                    retVal.Add(s);
                }
                catch (Exception ex)
                {

                }
            }

            return retVal;
        }

        public enum EntryType
        {
            ReadPassword,
            ResetPassword,
            LoggedIn,
            LoggedOut,
            Security
        }
    }
}
