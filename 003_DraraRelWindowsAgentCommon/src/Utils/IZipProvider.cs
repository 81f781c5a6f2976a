/*
 * Compresses a source folder into one target archive file, asynchronously.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public interface IZipProvider
    {
        Task Compress(string sourceFolder, string targetFile);
    }
}
