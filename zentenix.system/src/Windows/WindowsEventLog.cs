/*
 * Writes entries to the Windows event log under one fixed source, registering that source in the
 * Application log first if it is missing.
 */
using System;
using System.Diagnostics;
using System.Threading;

using zentenix.log;

namespace zentenix.system.Windows
{
    public static class WindowsEventLog
    {
        private const string OVERLAPS_EVENT_LOG_SOURCE_NAME = "OVERLAPSPro";

        /// <summary>
        /// Returns true when the source exists or was created, and any exception, such as lacking
        /// rights to search or create sources, is logged and gives false.
        /// </summary>
        public static bool CreateSource()
        {
            try
            {
                if (!EventLog.SourceExists(OVERLAPS_EVENT_LOG_SOURCE_NAME))
                {
                    EventLog.CreateEventSource(OVERLAPS_EVENT_LOG_SOURCE_NAME, "Application");
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception creating Windows event source.", ex);
                return false;
            }
        }

        public static bool WriteEvent(EventLogEntryType type, int eventId, short category, string message)
        {
            // Called on every write, so a source that can't be registered stops the write before
            // it starts.
            if (!CreateSource())
            {
                return false;
            }

            // Appends the writing thread's managed ID on its own line.
            message += string.Format("\n(Thread ID: {0})", Thread.CurrentThread.ManagedThreadId);

            try
            {
                EventLog.WriteEntry(OVERLAPS_EVENT_LOG_SOURCE_NAME, message, type, eventId, category);
                return true;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception writing Windows Event.", ex);
                return false;
            }
        }
    }
}
