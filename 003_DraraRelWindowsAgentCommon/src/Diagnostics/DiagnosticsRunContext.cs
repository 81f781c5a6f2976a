/*
 * Settings for one diagnostics run: where the collector executable and package live, the info file
 * and its content, and whether and where to upload.
 */
namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsRunContext
    {
        public string ClientId { get; set; }

        public string TargetFolder { get; set; }

        public string TargetFileName { get; set; }

        public string DiagnosticsFilePath { get; set; }

        public DiagnosticsInfo Info { get; set; }

        public string InfoFileName { get; set; }

        public bool ShareResult { get; set; }

        public bool NotifyBackend { get; set; }

        public string UploadUrl { get; set; }
    }
}
