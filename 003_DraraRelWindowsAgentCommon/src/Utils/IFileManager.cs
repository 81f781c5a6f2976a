/*
 * Asynchronous file and directory operations: download from a URL to a path, checksum, existence
 * test, and reading and writing bytes or text. It also covers copying, deleting, creating, listing
 * and opening directories. FileSize is the one synchronous member.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public interface IFileManager
    {
        Task DownloadAsync(string fileUrl, string filePath);
        Task<string> ChecksumAsync(string filePath);
        Task<bool> ExistsAsync(string path);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task DeleteDirectoryAsync(string path);
        Task DeleteFileAsync(string path);
        Task CopyAsync(string sourceFilePath, string targetFilePath);
        Task<string> ReadAllTextAsync(string filePath);
        Task WriteAllTextAsync(string filePath, string content);
        Task<DirectoryInfo> CreateDirectoryAsync(string path);
        Task<IEnumerable<string>> DirectoryFilesAsync(string path);
        Task OpenDirectoryAsync(string path);
        long FileSize(string filePath);
    }
}
