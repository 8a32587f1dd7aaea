using System.Diagnostics;

namespace CalviMex
{
    public static class EventLogger
    {
        /// <summary>
        /// Writes an entry to the Application log under source, creating the source first when
        /// it is missing.
        /// </summary>
        public static void WriteEntry(string source, string message, EventLogEntryType type)
        {
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, "Application");
            EventLog.WriteEntry(source, message, type);
        }
    }
}
