/*
 * Initialize takes an EventLog and names; WriteEntry writes typed entries with event ids.
 */
using System.Diagnostics;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IEventLogger
    {
        void Initialize(EventLog eventLog, string serviceName, string logName);

        void WriteEntry(string message, EventLogEntryType type, int eventId);
    }
}
