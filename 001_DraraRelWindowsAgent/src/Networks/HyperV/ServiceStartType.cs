/*
 * Names the service start types passed to the service manager.
 */
namespace DraraRel.WindowsAgent.Networks.HyperV
{
    public class ServiceStartType
    {
        public const string Automatic = "Automatic";
        public const string AutomaticDelayed = "Automatic (Delayed)";
        public const string Manual = "Manual";
        public const string Disabled = "Disabled";
    }
}
