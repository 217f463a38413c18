using System.Diagnostics;

namespace TcpComm.Utilities
{
    /// <summary>
    /// Writes an application's messages to the Windows event log, under the application's name as the source.
    /// </summary>
    public class EventLogger
    {
        private string source;

        public EventLogger(string applicationName)
        {
            source = applicationName;
        }

        public void Information(string message)
        {
            EventLog.WriteEntry(source, message, EventLogEntryType.Information);
        }

        public void Error(string message)
        {
            EventLog.WriteEntry(source, message, EventLogEntryType.Error);
        }
    }
}
