/*
 * Generate returns a machine identifier as a string.
 */
namespace DraraRel.WindowsAgent.Windows
{
    public interface IUniqueMachineIdentifier
    {
        string Generate();
    }
}
