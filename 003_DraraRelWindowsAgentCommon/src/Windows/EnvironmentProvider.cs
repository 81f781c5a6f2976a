/*
 * Exposes facts about the machine and current user from System.Environment and DNS through
 * instance members, and can end the process.
 */
using System;
using System.IO;
using System.Net;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Common.Windows
{
    public class EnvironmentProvider : IEnvironmentProvider
    {
        #region Properties
        public OperatingSystem OSVersion => Environment.OSVersion;

        public string MachineName
        {
            get
            {
                var machineName = System.Net.Dns.GetHostName();
                // Prefers the DNS host name and falls back to the NetBIOS machine name only when
                // the host name is empty.
                return machineName.IsNotEmpty() ? machineName : Environment.MachineName;
            }
        }

        public bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

        public string SystemDirectory => Environment.SystemDirectory;

        public string NewLine => Environment.NewLine;

        /// <summary>
        /// Composed as the user profile folder plus Downloads, for example C:\Users\name\Downloads,
        /// rather than looked up.
        /// </summary>
        public string DownloadsDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        #endregion

        #region Public methods
        public void Exit(int exitCode)
        {
            // Environment.Exit ends the whole process with this exit code.
            Environment.Exit(exitCode);
        }
        #endregion
    }
}
