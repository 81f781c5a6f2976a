/*
 * Numbers the client platforms, using ushort so each value fits in two bytes.
 */
namespace DraraRel.WindowsAgent
{
	enum ClientType : ushort
	{
		Proxy = 1,
		Windows = 2,
		MacOs = 3,
		Linux = 4,
		Android = 5,
		Ios = 6,
		Embedded = 7
	}
}
