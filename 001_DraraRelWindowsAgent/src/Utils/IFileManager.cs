/*
 * Contract for downloading a file, computing its checksum, checking whether it exists and reading
 * its bytes.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public interface IFileManager
    {
        Task DownloadAsync(string fileUrl, string filePath);
        Task<string> ChecksumAsync(string filePath);
        Task<bool> ExistsAsync(string filePath);
        byte[] ReadAllBytes(string filePath);
    }
}
