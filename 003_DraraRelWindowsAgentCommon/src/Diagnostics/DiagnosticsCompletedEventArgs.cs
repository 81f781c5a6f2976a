/*
 * Carries the outcome of a diagnostics run, raised with Completed: the folder and file name of the
 * package and the final status.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsCompletedEventArgs : EventArgs
    {
        public DiagnosticsCompletedEventArgs(string targetFolder, string targetFile, DiagnosticsStatus status)
        {
            TargetFolder = targetFolder;
            TargetFile = targetFile;
            Status = status;
        }

        public string TargetFolder { get; }

        public string TargetFile { get; }

        public DiagnosticsStatus Status { get; }
    }
}
