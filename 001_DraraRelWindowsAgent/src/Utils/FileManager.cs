/*
 * File helpers used through IFileManager: downloading a URL to a path, hashing a file, testing
 * whether a file exists and reading its bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public class FileManager : IFileManager
    {
        public async Task DownloadAsync(string fileUrl, string filePath)
        {
            using (var webClient = new System.Net.WebClient())
            {
                webClient.Encoding = Encoding.UTF8;
                await webClient.DownloadFileTaskAsync(fileUrl, filePath);
            }
        }

        /// <summary>
        /// Computes the SHA-256 of the file's contents on a thread-pool thread and returns it as 64
        /// lowercase hex characters. A missing file surfaces as an exception from the awaited task.
        /// </summary>
        public async Task<string> ChecksumAsync(string filePath)
        {
            var checksum = string.Empty;
            await Task.Run(() =>
            {
                using (var stream = File.OpenRead(filePath))
                using (var bufferedStream = new BufferedStream(stream))
                using (var sha = new SHA256Managed())
                {
                    var hash = sha.ComputeHash(bufferedStream);
                    var stringBuilder = new StringBuilder();
                    foreach (var b in hash)
                    {
                        // Each byte becomes two uppercase hex digits, so 0x0F gives 0F; the whole
                        // string is lowercased afterwards, which turns it into 0f.
                        stringBuilder.AppendFormat("{0:X2}", b);
                    }

                    checksum = stringBuilder.ToString().ToLowerInvariant();
                }
            });
            
            return checksum;
        }

        public async Task<bool> ExistsAsync(string filePath)
        {
            return await Task.Run(() => File.Exists(filePath));
        }

        public byte[] ReadAllBytes(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }
    }
}
