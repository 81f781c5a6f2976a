/*
 * Agent platforms numbered from 1: Proxy is 1 and each later member counts up, so Windows is 2.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public enum ClientType
    {
        Proxy = 1,
        Windows,
        MacOs,
        Linux,
        Android,
        Ios,
        Embedded
    }
}
