/*
 * Contract for counting API and DNS ping failures separately, with events for when a fail-open
 * session is required and when it has expired. Client and DnsServersPinger are settable, so they
 * are assigned after construction. Reset methods cover either counter or both. Both delegates use
 * the standard sender and EventArgs signature.
 */
using DraraRel.WindowsAgent.Dns;
using System;

namespace DraraRel.WindowsAgent.Clients
{
    public delegate void FailOpenSessionExpiredEventHandler(object sender, EventArgs e);
    public delegate void FailOpenSessionRequiredEventHandler(object sender, EventArgs e);

    public interface IFailOpenManager : IDisposable
    {
        event FailOpenSessionExpiredEventHandler FailOpenSessionExpired;
        event FailOpenSessionRequiredEventHandler FailOpenSessionRequired;

        bool Enabled { get; }
        int ApiFailuresCounter { get; }
        int DnsPingFailuresCounter { get; }
        IClient Client { get; set; }
        IDnsServersPinger DnsServersPinger { get; set; }
        bool Running { get; }

        void Stop();
        void Start();
        void ApiRequestFailed();
        void DnsPingFailed();
        void ResetFailures();
        void ResetApiFailures();
        void ResetDnsPingFailures();
    }
}
