/*
 * Checks a file at the given path and returns a bool result.
 */
namespace DraraRel.WindowsAgent.Security
{
    public interface ICertificateValidator
    {
        bool Verify(string filePath);
    }
}
