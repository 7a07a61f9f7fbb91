using System;

using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace zentenix.log
{
    /// <summary>
    /// Thin wrapper around the log4net root hierarchy; every method works on the global repository,
    /// so it affects all loggers in the process.
    /// </summary>
    public static class Log4NetHandler
    {
        /// <summary>
        /// The date pattern is split so that a caller-supplied date format can be placed in
        /// between; with "dd/MM/yy" the stamp reads like "31/12/24 23:59:59.123".
        /// </summary>
        private const string PRE_DATE_PATTERN = @"[%3thread] %date{";
        private const string POST_DATE_PATTERN = @" HH:mm:ss.fff} [%-5level] %message%newline%exception";

        private const int BUFFER_SIZE = 64;
        private const int BUFFER_TIMEOUT = 30;

        private static readonly ILog _log = LogManager.GetLogger(@"LoggerName");

        private static string _logFilename = null;
        private static string _dateFormat = null;
        private static int _maxLogSizeMb = 0;
        private static log4net.Core.Level _level = Level.Info;

        public static void Setup(string logFilename, string dateFormat, int maxLogSizeMb, log4net.Core.Level logLevel)
        {
            _logFilename = logFilename;
            _dateFormat = dateFormat;
            _maxLogSizeMb = maxLogSizeMb;
            _level = logLevel;

            Initialize(false);
        }

        public static void Initialize(bool buffered)
        {
            // Appenders are removed first so that repeated Initialize calls do not write every
            // line twice.
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.RemoveAllAppenders();

            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = PRE_DATE_PATTERN + _dateFormat + POST_DATE_PATTERN;
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = _logFilename;
            roller.Layout = patternLayout;
            // ExclusiveLock keeps the file open, so another process cannot write the same log at
            // the same time.
            roller.LockingModel = new FileAppender.ExclusiveLock();
            // The current file plus up to 5 backups, so with 10 MB files disk use stays at about
            // 60 MB.
            roller.MaxSizeRollBackups = 5;
            roller.MaximumFileSize = _maxLogSizeMb.ToString() + @"MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            // Backups keep the extension, as in name.1.log rather than name.log.1.
            roller.PreserveLogFileNameExtension = true;
            roller.Name = @"RollingFileAppender";
            roller.ActivateOptions();

            if (buffered)
            {
                TimedBufferingForwardingAppender bufferedForwardingAppender = new TimedBufferingForwardingAppender();
                bufferedForwardingAppender.BufferSize = BUFFER_SIZE;
                bufferedForwardingAppender.TimeoutInSeconds = BUFFER_TIMEOUT;
                // Lossy=false means that when the 64-event buffer fills, it is forwarded and
                // nothing is thrown away.
                bufferedForwardingAppender.Lossy = false;
                // Partial fix captures the thread, message and similar fields before buffering, so
                // that events written later still hold the right values.
                bufferedForwardingAppender.Fix = FixFlags.Partial;
                bufferedForwardingAppender.ActivateOptions();

                bufferedForwardingAppender.AddAppender(roller);

                hierarchy.Root.AddAppender(bufferedForwardingAppender);
            }
            else
            {
                hierarchy.Root.AddAppender(roller);
            }

            hierarchy.Root.Level = _level;
            hierarchy.Configured = true;
        }

        public static void SetLogLevel(Level logLevel)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            // Must follow Initialize; calling it earlier throws rather than configuring nothing.
            if (!hierarchy.Configured)
            {
                throw new InvalidOperationException(@"Hierarchy not yet configured.");
            }

            hierarchy.Root.Level = logLevel;
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
        }

        public static void SetMaxLogFileSize(long sizeinMB)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            if (!hierarchy.Configured)
            {
                throw new InvalidOperationException(@"Hierarchy not yet configured.");
            }

            // GetAppenders returns the rolling appender nested inside the buffer too, so the new
            // size reaches it when buffering is on.
            var appenders = hierarchy.GetAppenders();
            foreach (var appender in appenders)
            {
                setAppenderMaxLogFileSize(appender, sizeinMB);
            }
        }

        private static void setAppenderMaxLogFileSize(IAppender appender, long sizeinMB)
        {
            zentenix.log.Log.Write(@"setAppenderMaxLogFileSize({0}, {1}, {2})", LogCat.Debug, appender.Name, appender.GetType().FullName, sizeinMB);
            if (appender is RollingFileAppender)
            {
                var rfa = (appender as RollingFileAppender);
                // The size gets an "MB" suffix in the same way as during setup; for example 10
                // becomes "10MB".
                rfa.MaximumFileSize = sizeinMB.ToString() + @"MB";
                rfa.ActivateOptions();
            }
        }

        public static void SetDateFormat(string dateFormat)
        {
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            if (!hierarchy.Configured)
            {
                throw new InvalidOperationException(@"Hierarchy not yet configured.");
            }

            // One new layout object is shared by every rolling appender; the layout set at setup
            // is replaced, not changed in place.
            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = PRE_DATE_PATTERN + dateFormat + POST_DATE_PATTERN;
            patternLayout.ActivateOptions();

            var appenders = hierarchy.GetAppenders();
            foreach (var appender in appenders)
            {
                if (appender is RollingFileAppender)
                {
                    var rfa = (appender as RollingFileAppender);

                    rfa.Layout = patternLayout;
                    rfa.ActivateOptions();
                }
            }
        }

        /// <summary>
        /// Unmapped categories, including None, map to Info.
        /// </summary>
        public static Level LogCatToLevel(LogCat cat)
        {
            switch (cat)
            {
                case LogCat.Debug: return Level.Debug;
                // Level.Verbose here is log4net's built-in level, not the custom "VERB" level that
                // the extension methods write with.
                case LogCat.Verbose: return Level.Verbose;
                case LogCat.Process: return Level.Trace;
                case LogCat.Information: return Level.Info;
                case LogCat.Warning: return Level.Warn;
                case LogCat.Error: return Level.Error;
                case LogCat.Critical: return Level.Critical;
            }

            return Level.Info;
        }

        /// <summary>
        /// Waits at most this many milliseconds for buffered appenders to empty.
        /// </summary>
        public static void Flush(int timeoutInMs = 500)
        {
            LogManager.Flush(timeoutInMs);
        }

        public static void Shutdown()
        {
            LogManager.Shutdown();
        }

        /// <summary>
        /// Logs the specified log cat.
        /// </summary>
        /// <param name="logCat">The log cat.</param>
        /// <param name="msg">The MSG.</param>
        public static void Log(LogCat logCat, string msg)
        {
            switch (logCat)
            {
                case LogCat.Debug:
                    Debug(msg);
                    break;
                case LogCat.Verbose:
                    Verbose(msg);
                    break;
                case LogCat.Process:
                    Trace(msg);
                    break;
                case LogCat.Information:
                    Info(msg);
                    break;
                case LogCat.Warning:
                    Warn(msg);
                    break;
                case LogCat.Error:
                    Error(msg);
                    break;
                case LogCat.Critical:
                    Fatal(msg);
                    break;
                default:
                    Info(msg);
                    break;
            }
        }

        /// <summary>
        /// Logs the specified log cat.
        /// </summary>
        /// <param name="logCat">The log cat.</param>
        /// <param name="msg">The MSG.</param>
        /// <param name="ex">The ex.</param>
        public static void Log(LogCat logCat, string msg, Exception ex)
        {
            switch (logCat)
            {
                case LogCat.Debug:
                    Debug(msg, ex);
                    break;
                case LogCat.Verbose:
                    Verbose(msg, ex);
                    break;
                case LogCat.Process:
                    Trace(msg, ex);
                    break;
                case LogCat.Information:
                    Info(msg, ex);
                    break;
                case LogCat.Warning:
                    Warn(msg, ex);
                    break;
                case LogCat.Error:
                    Error(msg, ex);
                    break;
                case LogCat.Critical:
                    Fatal(msg, ex);
                    break;
                default:
                    Info(msg, ex);
                    break;
            }
        }

        /// <summary>
        /// Logs the format.
        /// </summary>
        /// <param name="logCat">The log cat.</param>
        /// <param name="msg">The MSG.</param>
        /// <param name="p">The p.</param>
        public static void LogFormat(LogCat logCat, string msg, params object[] p)
        {
            switch (logCat)
            {
                case LogCat.Debug:
                    DebugFormat(msg, p);
                    break;
                case LogCat.Verbose:
                    VerboseFormat(msg, p);
                    break;
                case LogCat.Process:
                    TraceFormat(msg, p);
                    break;
                case LogCat.Information:
                    InfoFormat(msg, p);
                    break;
                case LogCat.Warning:
                    WarnFormat(msg, p);
                    break;
                case LogCat.Error:
                    ErrorFormat(msg, p);
                    break;
                case LogCat.Critical:
                    FatalFormat(msg, p);
                    break;
                default:
                    InfoFormat(msg, p);
                    break;
            }
        }

        /// <summary>
        /// Debug messages must be of the maximum level of detail. Everything you want to log about your application for debugging purposes or as a very last resort when there are no other options left.
        /// </summary>
        public static void Debug(string msg)
        {
            _log.Debug(msg);
        }

        public static void Debug(string msg, Exception ex)
        {
            _log.Debug(msg, ex);
        }

        public static void DebugFormat(string msg, params object[] p)
        {
            _log.DebugFormat(msg, p);
        }

        /// <summary>
        /// Similar to debug level log, this is most useful when debugging. The difference is that verbose messages overlap two separate threads in your application. This level can be used to start a new block of messages.
        /// </summary>
        public static void Verbose(string msg)
        {
            _log.Verbose(msg);
        }

        public static void Verbose(string msg, Exception ex)
        {
            _log.Verbose(msg, ex);
        }

        public static void VerboseFormat(string msg, params object[] p)
        {
            _log.VerboseFormat(msg, p);
        }

        /// <summary>
        /// A trace message is used to signal that an important process in the system has started. Care should be shown not to have more than a few process going on in the system, otherwise your log will be overflowing with information. For example, we have the following processes and the ones that use Int messages, use this level to signal them: “WebService”, “FileConversion”, etc.
        /// </summary>
        public static void Trace(string msg)
        {
            _log.Trace(msg);
        }

        public static void Trace(string msg, Exception ex)
        {
            _log.Trace(msg, ex);
        }

        public static void TraceFormat(string msg, params object[] p)
        {
            _log.TraceFormat(msg, p);
        }

        /// <summary>
        /// This level is for informational messages that highlight the progress of the application at coarse-grained level.
        /// </summary>
        public static void Info(string msg)
        {
            _log.Info(msg);
        }

        public static void Info(string msg, Exception ex)
        {
            _log.Info(msg, ex);
        }

        public static void InfoFormat(string msg, params object[] p)
        {
            _log.InfoFormat(msg, p);
        }

        /// <summary>
        /// An unexpected error occurred and it was handled, or the occurrence of an unknown error condition is likely to create some further damage if it does not get handled now.
        /// </summary>
        public static void Warn(string msg)
        {
            _log.Warn(msg);
        }

        public static void Warn(string msg, Exception ex)
        {
            _log.Warn(msg, ex);
        }

        public static void WarnFormat(string msg, params object[] p)
        {
            _log.WarnFormat(msg, p);
        }

        /// <summary>
        /// A critical error in the system that needs to get fixed in a timely manner.
        /// </summary>
        public static void Error(string msg)
        {
            _log.Error(msg);
        }

        public static void Error(string msg, Exception ex)
        {
            _log.Error(msg, ex);
        }

        public static void ErrorFormat(string msg, params object[] p)
        {
            _log.ErrorFormat(msg, p);
        }

        /// <summary>
        /// A critical error in the system that needs to be documented and fixed without any delay.
        /// </summary>
        public static void Fatal(string msg)
        {
            _log.Fatal(msg);
        }

        public static void Fatal(string msg, Exception ex)
        {
            _log.Fatal(msg, ex);
        }

        public static void FatalFormat(string msg, params object[] p)
        {
            _log.FatalFormat(msg, p);
        }
    }
}
