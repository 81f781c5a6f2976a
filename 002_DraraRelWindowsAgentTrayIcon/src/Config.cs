/*
 * Static settings shared across the process: the service name, the tray icon's display name and
 * the registry key path that every registry read uses.
 */
namespace DraraRel.WindowsAgent.TrayIcon
{
    internal static class Config
    {
        private static string serviceName = "DraraRel Agent";
        private static string trayIconName = "TrayIcon";

        private static string windowsHKLMRegistryKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\DraraRel\\Agent";

        internal static string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }

        internal static string WindowsHKLMRegistryKey
        {
            get
            {
                return windowsHKLMRegistryKey;
            }
            set
            {
                windowsHKLMRegistryKey = value;
            }
        }

        internal static string TrayIconName
        {
            // Joins service name and suffix with a space; the setter replaces only the suffix.
            get { return $"{serviceName} {trayIconName}"; }
            set { trayIconName = value; }
        }
    }
}
