/*
 * Offers file, directory, download, hashing and process-launch operations as awaitable methods,
 * mostly by running the matching synchronous System.IO call on the thread pool with Task.Run. The
 * class holds no state, so calls are independent of each other. Exceptions from the wrapped calls,
 * such as a missing path, surface when the returned task is awaited.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class FileManager : IFileManager
    {
        public async Task DownloadAsync(string fileUrl, string filePath)
        {
            // Each download uses its own WebClient, disposed when the method ends.
            using var webClient = new WebClient();

            webClient.Encoding = Encoding.UTF8;
            await webClient.DownloadFileTaskAsync(fileUrl, filePath);
        }

        public async Task<string> ChecksumAsync(string filePath)
        {
            var checksum = string.Empty;
            // The hash is assigned to the captured local inside the task and read only after the
            // await, so the returned value is the finished one.
            await Task.Run(() =>
            {
                using var stream = File.OpenRead(filePath);
                using var bufferedStream = new BufferedStream(stream);
                using var sha = new SHA256Managed();

                var checksumData = sha.ComputeHash(bufferedStream);
                var sb = new StringBuilder();

                foreach (var b in checksumData)
                {
                    // Each of the 32 SHA-256 bytes becomes two hex digits, giving 64 characters;
                    // the byte 0xAB becomes AB, lowercased to ab below.
                    sb.AppendFormat("{0:X2}", b);
                }

                checksum = sb.ToString().ToLowerInvariant();
            });

            return checksum;
        }

        public async Task<bool> ExistsAsync(string path)
        {
            return await Task.Run(() => File.Exists(path) || Directory.Exists(path));

        }

        public async Task<byte[]> ReadAllBytesAsync(string filePath)
        {
            return await Task.Run(() => File.ReadAllBytes(filePath));
        }

        public async Task DeleteDirectoryAsync(string path)
        {
            // Removes the directory with everything in it.
            await Task.Run(() => Directory.Delete(path, true));
        }

        public async Task DeleteFileAsync(string path)
        {
            await Task.Run(() => File.Delete(path));
        }

        public async Task CopyAsync(string sourceFilePath, string targetFilePath)
        {
            // An existing target file is overwritten.
            await Task.Run(() => File.Copy(sourceFilePath, targetFilePath, true));
        }

        public async Task<string> ReadAllTextAsync(string filePath)
        {
            return await Task.Run(() => File.ReadAllText(filePath));
        }

        public async Task WriteAllTextAsync(string filePath, string content)
        {
            await Task.Run(() => File.WriteAllText(filePath, content));
        }

        public async Task<DirectoryInfo> CreateDirectoryAsync(string path)
        {
            return await Task.Run(() => Directory.CreateDirectory(path));
        }

        public async Task<IEnumerable<string>> DirectoryFilesAsync(string path)
        {
            // Only files directly in the folder are listed, and the sequence is lazy, so much of
            // the directory reading happens as the caller iterates, on the caller's thread.
            return await Task.Run(() => Directory.EnumerateFiles(path));
        }

        public async Task OpenDirectoryAsync(string path)
        {
            // The started Process, if any, is disposed at once without waiting for it; using skips
            // Dispose when Process.Start returns null.
            using (await Task.Run(() => Process.Start(path))) { }
        }

        public long FileSize(string filePath)
        {
            // Length in bytes, read synchronously; FileInfo.Length throws FileNotFoundException
            // when the file is absent.
            return new FileInfo(filePath).Length;
        }
    }
}
