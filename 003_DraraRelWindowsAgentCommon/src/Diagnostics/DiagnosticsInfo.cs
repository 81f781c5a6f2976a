/*
 * Extra details about a run, serialized to JSON and written beside the collected data before
 * packaging.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsInfo
    {
        public string Reason { get; set; }

        public string ClientId { get; set; }

        public string Hostname { get; set; }

        public string Username { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
