/*
 * Event log ids; Error is 1000 and fits WriteEntry's int eventId.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public enum EventId : int
    {
        Error = 1000
    }
}
