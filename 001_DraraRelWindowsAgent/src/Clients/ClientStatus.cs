/*
 * Holds the string value that marks a client as uninstalled.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public class ClientStatus
    {
        public const string Uninstalled = "uninstalled";
    }
}
