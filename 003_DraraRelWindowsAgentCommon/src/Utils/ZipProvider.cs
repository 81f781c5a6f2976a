/*
 * Zips a folder's contents into a new archive on the thread pool, with optimal compression and
 * entry names relative to the folder itself.
 */
using System.IO.Compression;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Common.Utils
{
    public class ZipProvider : IZipProvider
    {
        #region Public methods
        public async Task Compress(string sourceFolder, string targetFile)
        {
            await Task.Run(() => ZipFile.CreateFromDirectory(sourceFolder, targetFile, CompressionLevel.Optimal, false));
        }
        #endregion

    }
}
