/*
 * Detects the IP version as a string, exposes the last value, and checks IPv6 support.
 */
namespace DraraRel.WindowsAgent.Networks.IpVersions
{
    public interface IIpVersionDetector
    {
        string LastDetectedIpVersion { get; }

        string Detect();

        bool IsSupportIpv6();
    }
}
