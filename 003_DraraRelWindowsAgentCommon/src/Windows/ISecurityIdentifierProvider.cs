/*
 * Contract for turning a SID string into its account name.
 */
namespace DraraRel.WindowsAgent.Common.Windows
{
    public interface ISecurityIdentifierProvider
    {
        string GetUsername(string sid);
    }
}
