/*
 * Holds one event identifier, Error, numbered 1000.
 */
namespace DraraRel.WindowsAgent
{
	enum EventId
	{
		Error = 1000
	}
}
