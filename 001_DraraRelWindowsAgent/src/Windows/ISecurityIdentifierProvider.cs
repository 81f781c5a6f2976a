/*
 * Contract for mapping a SID string to an account name.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public interface ISecurityIdentifierProvider
    {
        string GetUsername(string sid);
    }
}
