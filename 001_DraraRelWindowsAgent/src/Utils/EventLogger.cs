/*
 * Writes entries to a Windows event log. Initialize must run first: it stores the EventLog that
 * WriteEntry uses, registers serviceName as a source of logName when missing and binds the log to
 * both.
 */
using System.Diagnostics;

namespace DraraRel.WindowsAgent.Utils
{
    public class EventLogger : IEventLogger
    {
        private EventLog _eventLog;

        public void Initialize(EventLog eventLog, string serviceName, string logName)
        {
            _eventLog = eventLog;
            
            ((System.ComponentModel.ISupportInitialize)eventLog).BeginInit();
            if (!EventLog.SourceExists(serviceName))
            {
                EventLog.CreateEventSource(serviceName, logName);
            }
            ((System.ComponentModel.ISupportInitialize)eventLog).EndInit();

            eventLog.Source = serviceName;
            eventLog.Log = logName;
        }

        public void WriteEntry(string message, EventLogEntryType type, int eventId)
        {
            _eventLog.WriteEntry(message, type, eventId);
        }
    }
}
