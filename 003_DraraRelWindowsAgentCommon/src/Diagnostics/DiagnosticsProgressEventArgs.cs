/*
 * Event data for Progress: a message, the current step, an estimated time and an overall
 * percentage, from the step's start value or scaled during upload.
 */
using System;

namespace DraraRel.WindowsAgent.Common.Diagnostics
{
    public class DiagnosticsProgressEventArgs : EventArgs
    {
        public DiagnosticsProgressEventArgs(string message, DiagnosticsState state, int estimateTime, int percentage)
        {
            Message = message;
            State = state;
            EstimateTime = estimateTime;
            Percentage = percentage;
        }

        public string Message { get; }

        public DiagnosticsState State { get; }

        public int EstimateTime { get; }

        public int Percentage { get; }
    }
}
