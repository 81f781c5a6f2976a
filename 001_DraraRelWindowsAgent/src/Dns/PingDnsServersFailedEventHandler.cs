/*
 * A delegate in the standard sender and EventArgs shape, carrying no extra data.
 */
using System;

namespace DraraRel.WindowsAgent.Dns
{
    public delegate void PingDnsServersFailedEventHandler(object sender, EventArgs e);
}
