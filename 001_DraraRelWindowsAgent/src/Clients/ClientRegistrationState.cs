/*
 * String codes for a client's registration state: not registered or registered.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public class ClientRegistrationState
    {
        public const string NotRegistered = "0";
        public const string Registered = "1";
    }
}
