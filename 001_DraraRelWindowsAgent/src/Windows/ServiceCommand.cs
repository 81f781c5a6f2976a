/*
 * Windows service control values: stop is 1, preshutdown is 15, and the accept-preshutdown flag is
 * 0x100.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public enum ServiceCommand : int
    {
        Stop = 1,
        Preshutdown = 15,
        AcceptPreshutdown = 256
    }
}
