/*
 * Registration step that relies on a settable WindowsAgent reference.
 */
namespace DraraRel.WindowsAgent.Clients
{
    public interface IWindowsAgentRegistrator
    {
        IWindowsAgent WindowsAgent { get; set; }

        void Register();
    }
}
