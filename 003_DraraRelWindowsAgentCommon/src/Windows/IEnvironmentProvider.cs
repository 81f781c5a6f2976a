/*
 * Exposes the operating system version and bitness, the machine name, the system and downloads
 * directories and the newline string, plus an Exit method taking an exit code.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public interface IEnvironmentProvider
    {
        OperatingSystem OSVersion { get; }
        string MachineName { get; }
        string DownloadsDirectory { get; }

        bool Is64BitOperatingSystem { get; }
        string SystemDirectory { get; }
        string NewLine { get; }
        void Exit(int exitCode);
    }
}
