namespace DraraRel.WindowsAgent.Common.Dns
{
    /// <summary>
    /// Loopback address strings, kept as constants for comparison and configuration.
    /// </summary>
    public class LoopbackIp
    {

        /// <summary> Address: 127.0.0.0 </summary>
        public const string Ipv4 = "127.0.0.0";

        /// <summary> Address: ::1 </summary>
        public const string Ipv6Short = "::1";

        /// <summary> Address: 0:0:0:0:0:0:0:1 </summary>
        public const string Ipv6Long = "0:0:0:0:0:0:0:1";
    }
}
