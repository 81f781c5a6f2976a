/*
 * A single async operation that fetches the diagnostics file; it takes no arguments.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Diagnostics
{
    public interface IDiagnosticsDownloader
    {
        Task DownloadDiagnosticsFileAsync();
    }
}
