/*
 * Plain data carrier for three independent flags, each false until a caller sets it.
 */
namespace DraraRel.WindowsAgent.Networks.Routes
{
    public class NetworkUpdateInfo
    {
        public bool IsUpdateRequired { get; set; }

        public bool ForceIpv4Restore { get; set; }

        public bool ForceIpv6Restore { get; set; }
    }
}
