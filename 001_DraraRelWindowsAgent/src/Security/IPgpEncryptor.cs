/*
 * Asynchronously checks a file and returns a message string.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Security
{

    public interface IPgpEncryptor
    {
        Task<string> VerifyFileAndGetMessage(string file);
    }
}
