/*
 * Poll result shown in the menu; JavaScriptSerializer fills it from the status record's JSON, so
 * property names must match its keys.
 */
using System;

namespace DraraRel.WindowsAgent.TrayIcon.Responses
{
    internal class Status
    {
        public bool IsRunning { get; set; }

        public bool IsEncrypted { get; set; }

        public string Version { get; set; }

        public string Hostname { get; set; }

        public string LastApiSync { get; set; }

        public int ErrorCode { get; set; }
    }
}
