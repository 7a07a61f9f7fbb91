/*
 * Extension methods on log4net's ILog that add Verbose and Trace logging by passing a level
 * straight to the underlying logger. The Format variants run string.Format before log4net checks
 * the level.
 */
using System;

using log4net;
using log4net.Core;

namespace zentenix.log
{
    public static class Log4NetExtensions
    {
        /// <summary>
        /// Custom level named VERB at 35000, between log4net's Debug (30000) and Info (40000), so a
        /// root level of Info drops these events.
        /// </summary>
        private static readonly Level overlapsVerboseLevel = new Level(35000, @"VERB");

        public static void Verbose(this ILog log, string message, Exception exception)
        {
            log.Logger.Log(null, overlapsVerboseLevel, message, exception);
        }

        public static void Verbose(this ILog log, string message)
        {
            Verbose(log, message, null);
        }

        public static void VerboseFormat(this ILog log, string message, params object[] p)
        {
            Verbose(log, string.Format(message, p), null);
        }

        public static void Trace(this ILog log, string message, Exception exception)
        {
            log.Logger.Log(null, Level.Trace, message, exception);
        }

        public static void Trace(this ILog log, string message)
        {
            Trace(log, message, null);
        }

        public static void TraceFormat(this ILog log, string message, params object[] p)
        {
            Trace(log, string.Format(message, p), null);
        }
    }
}
