/*
 * Static front end over log4net that decides where the log file lives and which categories get
 * written. Initialize must run first. It builds the file path under the machine-wide application
 * data folder, has Log4NetHandler configure a size-rolling appender, and writes a signature block
 * describing the executable, account, machine and signing certificate. Write drops any category
 * below LogLevel and passes the rest to Log4NetHandler, where log4net's root level filters again.
 * SetLogLevel and RecheckNewPatch share LogLevel, ConfigLogLevel and NewPatchLastCheck to keep
 * logging at Verbose while a marker file in the log folder is less than seven days old.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace zentenix.log
{
    /// <summary>
    /// Severity categories ordered by numeric value. Write compares them with &lt;, so a higher
    /// value counts as more severe.
    /// </summary>
    public enum LogCat
    {
        /// <summary>
        /// Lowest value. As LogLevel it lets every category through; as a message category it
        /// passes Write's check only when LogLevel is also None.
        /// </summary>
        None = -1,
        Debug = 0,
        Verbose = 1,
        Information = 2,
        Process = 3,
        Warning = 5,
        Critical = 6,
        Error = 7,

        // Other names callers use for the categories above.
        NotSpecified = None,
        /// <summary>
        /// Each alias shares its target's value, so it filters and switches exactly like that
        /// category. CategoryToString maps by value, so it prints the same text whichever name the
        /// caller used.
        /// </summary>
        Trace = Debug, DEBUG = Debug, debug = Debug, LogDebug = Debug, FULLDEBUG = Debug, EXTRA_VERBOSE = Debug, Diagnostic = Debug, SAML = Debug,
        VERBOSE = Verbose, DETAIL = Verbose, Performance = Verbose,
        Info = Information, INFO = Information, INFORMATION = Information, Informational = Information, INFORMATIONAL = Information,
        Inform = Information, INFORM = Information, Information2 = Information, Information3 = Information, General = Information,
        Log = Information, WRITE = Information, Output = Information, Message = Information, Notice = Information, Important = Information,
        Operational = Information, OPERATION = Information, ACTION = Information, Activity = Information, Status = Information,
        Success = Information, Update = Information, Internal = Information, SchemaChange = Information, EntraInfo = Information,
        Login = Information, UserName = Information, View = Information, Security = Information, SECURITY = Information,
        TaskStarting = Process, System = Process,
        Warn = Warning, WARN = Warning, WARNING = Warning, TaskWarning = Warning, Attention = Warning, Alert = Warning, IMPORTANT = Warning,
        USER_MSG = Warning, Networking = Warning, FILE = Warning, ActiveDirectory = Warning, Audit = Warning, AUDIT_FAILURE = Warning,
        FlatAppend = Warning, controlFailure = Warning,
        ErrorCritical = Critical,
        ERROR = Error, Failure = Error, FAILURE = Error, TaskError = Error, TaskFailure = Error, EntraError = Error, Exception = Error, DATABASE = Error
    }

    public static class Log
    {
        /// <summary>
        /// Null until Initialize runs; IsNewPatch then hits an exception that it swallows, and it
        /// returns false.
        /// </summary>
        private static string _logDirectory = null;
        private static string _filename = null;
        /// <summary>
        /// The default of 10 becomes "10MB" in the rolling appender, which keeps 5 backups, so up
        /// to about 60 MB can sit on disk.
        /// </summary>
        private static int MaxLogFileSizeMegabytes = 10;
        /// <summary>
        /// Effective threshold used by Write. It may sit below ConfigLogLevel while the marker file
        /// is fresh.
        /// </summary>
        private static LogCat LogLevel = LogCat.Verbose;
        /// <summary>
        /// Level last requested through SetLogLevel, restored by RecheckNewPatch once the marker
        /// expires.
        /// </summary>
        private static LogCat ConfigLogLevel = LogCat.Information;
        /// <summary>
        /// Time of the last marker check. Null means no recheck is pending, so RecheckNewPatch
        /// returns at once.
        /// </summary>
        private static DateTime? NewPatchLastCheck = null;
        /// <summary>
        /// Only the date part of each line prefix, because Log4NetHandler appends the time, giving
        /// %date{dd/MM/yy HH:mm:ss.fff} in the layout.
        /// </summary>
        private static string DateFormat = @"dd/MM/yy";

        /// <summary>
        /// Call this before SetLogLevel, SetDateFormat or SetMaxLogFileSize, because the handler
        /// throws InvalidOperationException until the log4net hierarchy is configured. Calling it
        /// again replaces the appenders.
        /// </summary>
        public static void Initialize(string logDirName, string logFilename)
        {
            _logDirectory = logDirName;
            if (string.IsNullOrWhiteSpace(_logDirectory))
            {
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Fabrikam Works", "Logs");
            }
            else
            {
                // Path.Combine discards the earlier parts when logDirName is rooted, so an
                // absolute name is used as the folder itself.
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Fabrikam Works", logDirName);
            }

            if (string.IsNullOrWhiteSpace(logFilename))
            {
                logFilename = @"Int64.log";
            }

            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }

            _filename = Path.Combine(_logDirectory, logFilename);

            // This overwrites any level set earlier, so SetLogLevel only takes effect when called
            // after Initialize.
            LogLevel = LogCat.Verbose;
            // Setup always builds the unbuffered appender; EnableLogBuffering rebuilds it
            // afterwards with the buffering one.
            Log4NetHandler.Setup(_filename, DateFormat, MaxLogFileSizeMegabytes, Log4NetHandler.LogCatToLevel(LogLevel));
            // Signature failures are logged instead of thrown, and the finally flushes the header
            // before Initialize returns.
            try
            {
                WriteSignature();
            }
            catch (Exception ex)
            {
                WriteException(@"Exception writing system signature.", ex);
            }
            finally
            {
                Flush();
            }
        }

        /// <summary>
        /// Rebuilds the appender chain with a 64-event, 30-second timed buffer in front of the
        /// rolling file. It reuses the file name, date format and size stored by Initialize, so
        /// call it afterwards; events at Warn or above are still flushed at once.
        /// </summary>
        public static void EnableLogBuffering()
        {
            Log4NetHandler.Initialize(buffered: true);
        }

        /// <summary>
        /// Flushing first puts buffered events in the file before the editor opens it. Returns
        /// false, after logging, when the process cannot be started.
        /// </summary>
        public static bool OpenInNotepad()
        {
            try
            {
                Flush();

                Process.Start(@"notepad.exe", _filename);
                return true;
            }
            catch (Exception ex)
            {
                WriteException(@"Exception attempting to open log file in notepad.", ex);
            }

            return false;
        }

        /// <summary>
        /// GetValue yields "Unknown" when the value is absent. A missing key gives a null cvKey,
        /// whose dereference lands in the catch and returns "Unknown (Error)".
        /// </summary>
        private static string OSProductName()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey localKey =
                    Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
                {
                    using (Microsoft.Win32.RegistryKey cvKey = localKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                    {
                        return cvKey.GetValue(@"ProductName", @"Unknown") as string;
                    }
                }
            }
            catch (Exception)
            {
                return @"Unknown (Error)";
            }
        }

        /// <summary>
        /// With fullSignature false, only the account, machine/OS, interactive and final lines are
        /// written. Every line goes through Write and so obeys LogLevel; the Issuer and Subject
        /// lines appear only at Verbose or lower.
        /// </summary>
        internal static void WriteSignature(bool fullSignature = true)
        {
            try
            {
                var entryAssembly = Assembly.GetEntryAssembly();
                // When there is no entry assembly, a warning is written and the method returns,
                // and the finally still flushes.
                if (entryAssembly == null)
                {
                    Log.Write(@"Failed to locate entry point for signature.", LogCat.Warning);
                    return;
                }

                if (fullSignature)
                {
                    // Values are passed as arguments to "{0}" so that braces in a path or name are
                    // not parsed as placeholders.
                    Log.Write(@"{0}", LogCat.Information, entryAssembly.Location);
                    Log.Write(@"{0}", LogCat.Information, entryAssembly.GetName().FullName);
                    var entryFile = new FileInfo(entryAssembly.Location);
                    entryFile.Refresh();
                    // One argument is formatted twice, once as a date and once as a time.
                    Log.Write(@"Executable was compiled on {0:yyyy-MM-dd} at {0:HH:mm:ss} UTC.", LogCat.Information, entryFile.CreationTimeUtc);
                }

                Log.Write(@"Executable is running as {0}.", LogCat.Information, WindowsIdentity.GetCurrent().Name);

                if (fullSignature)
                {
                    // The module's signer certificate is tried first and the file's Authenticode
                    // signature second. Any exception in this block, such as CreateFromSignedFile
                    // failing on an unsigned file, is reported as unsigned.
                    try
                    {
                        X509Certificate assemblyCert = null;

                        Module[] modules = entryAssembly.GetModules();
                        if (modules == null || modules.Length == 0)
                        {
                            Log.Write("Failed to read any modules from the application entry point.", LogCat.Warning);
                        }
                        else
                        {
                            Module entryModule = modules.First();
                            if (entryModule != null)
                            {
                                assemblyCert = entryModule.GetSignerCertificate();
                            }
                        }

                        if (assemblyCert == null)
                        {
                            X509Certificate executableCert = X509Certificate.CreateFromSignedFile(entryAssembly.Location);
                            if (executableCert == null)
                            {
                                Log.Write(@"Executable is not digitally signed!", LogCat.Critical);
                            }
                            else
                            {
                                Log.Write(@"Executable file was signed by the digital certificate with hash: {0}", LogCat.Information, executableCert.GetCertHashString());
                                Log.Write(@"  Issuer: {0}", LogCat.Verbose, executableCert.Issuer);
                                Log.Write(@"  Subject: {0}", LogCat.Verbose, executableCert.Subject);
                            }
                        }
                        else
                        {
                            Log.Write(@"Executable was signed by the digital certificate with hash: {0}", LogCat.Information, assemblyCert.GetCertHashString());
                            Log.Write(@"  Issuer: {0}", LogCat.Verbose, assemblyCert.Issuer);
                            Log.Write(@"  Subject: {0}", LogCat.Verbose, assemblyCert.Subject);
                        }
                    }
                    catch (Exception)
                    {
                        Log.Write(@"Executable is not digitally signed!", LogCat.Critical);
                    }
                }

                Log.Write(@"Running on {0}, Operating System: {1} ({2}).", LogCat.Information, Environment.MachineName, OSProductName(), Environment.OSVersion.VersionString);
                if (Environment.UserInteractive)
                {
                    Log.Write(@"Process is interactive.", LogCat.Information);
                }

                Log.Write(@"======= TRIAL VERSION =======", LogCat.Information);
            }
            finally
            {
                Flush();
            }
        }

        /// <summary>
        /// Stores the request in ConfigLogLevel and lowers the effective level while the marker is
        /// fresh. For example, a request for Warning (5) runs at Verbose (1), while Debug (0) stays
        /// at Debug. Setting NewPatchLastCheck arms RecheckNewPatch.
        /// </summary>
        public static void SetLogLevel(LogCat level)
        {
            LogLevel = level;
            ConfigLogLevel = level;
            if (IsNewPatch())
            {
                if (level > LogCat.Verbose)
                {
                    LogLevel = LogCat.Verbose; // additional logging while in the early patch periods.
                }

                NewPatchLastCheck = DateTime.UtcNow;
            }

            Log4NetHandler.SetLogLevel(Log4NetHandler.LogCatToLevel(LogLevel));
        }

        /// <summary>
        /// Only acts when called, because no timer in this class drives it. Example: the marker is
        /// written, SetLogLevel(Warning) runs at Verbose, and each call 12 or more hours after the
        /// last check refreshes the check time. The first call after the marker turns 7 days old
        /// deletes it, restores Warning and disarms the rechecks.
        /// </summary>
        public static void RecheckNewPatch()
        {
            if (!NewPatchLastCheck.HasValue)
            {
                return;
            }
            // At most one marker check per 12 hours; a call 11.5 hours after the last check does
            // nothing.
            if ((DateTime.UtcNow - NewPatchLastCheck.Value).TotalHours < 12)
            {
                return;
            }
            if (!IsNewPatch())
            {
                LogLevel = ConfigLogLevel;
                NewPatchLastCheck = null;
                Log4NetHandler.SetLogLevel(Log4NetHandler.LogCatToLevel(ConfigLogLevel));
            }
            else
            {
                NewPatchLastCheck = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// True only while the .init marker exists and was last written less than 7 days ago. An
        /// older marker is deleted here, so expiry is final. Any IO error counts as false.
        /// </summary>
        private static bool IsNewPatch()
        {
            try
            {
                var checkFile = Path.Combine(_logDirectory, ".init");

                if (File.Exists(checkFile))
                {
                    var dateTime = File.GetLastWriteTimeUtc(checkFile);

                    if ((DateTime.UtcNow - dateTime).TotalDays >= 7)
                    {
                        File.Delete(checkFile);
                        return false;
                    }

                    return true;
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return false;
        }

        /// <summary>
        /// Replaces the layout of existing rolling appenders. The given format must hold only the
        /// date part, because the pattern adds the time.
        /// </summary>
        public static void SetDateFormat(string dateFormat)
        {
            Log4NetHandler.SetDateFormat(dateFormat);
        }

        /// <summary>
        /// Updates every rolling appender, so 20 becomes "20MB", and the handler writes a Debug
        /// line per appender. Throws before Initialize.
        /// </summary>
        public static void SetMaxLogFileSize(int sizeinMB)
        {
            MaxLogFileSizeMegabytes = sizeinMB;
            Log4NetHandler.SetMaxLogFileSize(sizeinMB);
        }

        /// <summary>
        /// Waits up to 500 ms for log4net to push out buffered events.
        /// </summary>
        public static void Flush()
        {
            Log4NetHandler.Flush();
        }

        /// <summary>
        /// Shuts log4net down, closing the appenders and stopping the buffer timer.
        /// </summary>
        public static void Stop()
        {
            Log4NetHandler.Shutdown();
        }

        /// <summary>
        /// Values outside the named categories give UNKN.
        /// </summary>
        private static string CategoryToString(LogCat category)
        {
            switch (category)
            {
                case LogCat.None: return @"NONE";
                case LogCat.Debug: return @"DEBUG";
                case LogCat.Verbose: return @"VERB";
                case LogCat.Information: return @"INFO";
                case LogCat.Process: return @"PROC";
                case LogCat.Warning: return @"WARNING";
                case LogCat.Critical: return @"CRIT";
                case LogCat.Error: return @"ERROR";
                default: return @"UNKN";
            }
        }

        public const LogCat ERROR = LogCat.Error;

        /// <summary>
        /// With no arguments the text is passed unformatted, so braces print literally.
        /// </summary>
        public static void Write(string message)
        {
            Write(message, LogCat.Information);
        }

        /// <summary>
        /// When the second argument is a LogCat, overload resolution picks (string, LogCat), so
        /// this overload is reached only with format arguments.
        /// </summary>
        public static void Write(string message, params object[] p)
        {
            Write(message, LogCat.Information, p);
        }

        public static void Write(string message, LogCat category)
        {
            // First filter: Information (2) is dropped when LogLevel is Warning (5). log4net's
            // root level then filters using its own Level values, not LogCat order.
            if (category < LogLevel)
            {
                return;
            }

            Log4NetHandler.Log(category, message);
        }

        public static void Write(string message, LogCat category, params object[] p)
        {
            if (category < LogLevel)
            {
                return;
            }

            Log4NetHandler.LogFormat(category, message, p);
        }

        /// <summary>
        /// Calls to these overloads are compiled in only when the calling code is built with the
        /// DEBUG symbol, and their argument expressions are then not evaluated either.
        /// </summary>
        [Conditional(@"DEBUG")]
        public static void WriteDebug(string message)
        {
        }

        [Conditional(@"DEBUG")]
        public static void WriteDebug(string message, LogCat category)
        {
        }

        [Conditional(@"DEBUG")]
        public static void WriteDebug(string message, LogCat category, params object[] p)
        {
        }

        /// <summary>
        /// string.Format runs before anything is logged, so a bad format string throws to the
        /// caller.
        /// </summary>
        public static void WriteException(string message, Exception ex, params object[] p)
        {
            WriteException(string.Format(message, p), ex);
        }

        /// <summary>
        /// Skips the LogLevel check and always hands an Error event to log4net. A null ex gives an
        /// empty "[]" prefix and skips the detail lines.
        /// </summary>
        public static void WriteException(string message, Exception ex)
        {
            Log4NetHandler.Log(LogCat.Error, string.Format(@"[{0}] {1}", ex?.HResult, message), ex);

            if (null != ex)
            {
                Log4NetHandler.LogFormat(LogCat.Debug, @"Stacktrace: {0}", ex.StackTrace ?? string.Empty);

                if (null != ex.InnerException)
                {
                    Log4NetHandler.Log(LogCat.Debug, "Inner Exception:", ex.InnerException);
                }

                // GetBaseException returns ex itself when there is no inner exception. The HResult
                // check suppresses that duplicate, and also a different innermost exception that
                // shares the same HResult.
                var baseEx = ex.GetBaseException();
                if (null != baseEx)
                {
                    if (baseEx.HResult != ex.HResult)
                    {
                        Log4NetHandler.Log(LogCat.Debug, "Base Exception:", baseEx);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the same detail lines as WriteException, all at Debug and without the HResult
        /// prefix, then flushes so they reach disk at once.
        /// </summary>
        public static void WriteDebugException(string message, Exception ex)
        {
            Log4NetHandler.Log(LogCat.Debug, message, ex);

            if (null != ex)
            {
                Log4NetHandler.LogFormat(LogCat.Debug, @"Stacktrace: {0}", ex.StackTrace ?? string.Empty);

                if (null != ex.InnerException)
                {
                    Log4NetHandler.Log(LogCat.Debug, "Inner Exception:", ex.InnerException);
                }

                var baseEx = ex.GetBaseException();
                if (null != baseEx)
                {
                    if (baseEx.HResult != ex.HResult)
                    {
                        Log4NetHandler.Log(LogCat.Debug, "Base Exception:", baseEx);
                    }
                }
            }

            Log4NetHandler.Flush();
        }

        public static void WriteDebugException(string message, Exception ex, params object[] p)
        {
            WriteDebugException(string.Format(message, p), ex);
        }

        /// <summary>
        /// The captured trace includes this method's own frame. It is written at Verbose, so it is
        /// dropped when LogLevel is higher.
        /// </summary>
        public static void StackDump()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Environment.StackTrace))
                {
                    Log.Write(Environment.StackTrace, LogCat.Verbose);
                }
            }
            catch (Exception ex)
            {
                Log.Write(@"Failed to get Stack Dump: [{0}] {1}", LogCat.Verbose, ex.HResult, ex.Message);
            }
        }
    }
}
