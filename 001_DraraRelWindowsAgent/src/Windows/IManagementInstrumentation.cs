/*
 * Returns one operating system caption string.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public interface IManagementInstrumentation
    {
        string GetOsCaption();
    }
}
