using System;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace IxriNex.Common
{
    [SupportedOSPlatform("windows")]
    public static class EventLogger
    {
        private static readonly object _lock = new();
        private static string _source = "IxriNex";

        /// <summary>
        /// EventSource must be set to the same value as the Service Name for the correct messages to display in the Windows Event Viewer
        /// </summary>
        public static string Source
        {
            // A null, empty or whitespace source falls back to "IxriNex", so WriteEntry never gets a
            // blank source.
            set { _source = string.IsNullOrWhiteSpace(value) ? "IxriNex" : value; }
            get { return _source; }
        }

        public static void LogInformation(string message, int eventId = 0)
        {
            Log(message, EventLogEntryType.Information, eventId);
        }

        public static void LogWarning(string message, int eventId = 0)
        {
            Log(message, EventLogEntryType.Warning, eventId);
        }

        public static void LogError(string message, int eventId = 0)
        {
            Log(message, EventLogEntryType.Error, eventId);
        }

        public static void Log(string message, EventLogEntryType level, int eventId = 0)
        {
            // Null or empty messages are dropped without writing an entry.
            if (string.IsNullOrEmpty(message)) return;

            lock (_lock)
            {
                try
                {
                    // All failures are swallowed, such as an unregistered source or missing
                    // rights. Callers never see an exception, and the entry is lost.
                    EventLog.WriteEntry(_source, message, level, eventId);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
