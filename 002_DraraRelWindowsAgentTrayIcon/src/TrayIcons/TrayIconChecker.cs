/*
 * Reports whether the tray icon should be shown, based on the TrayIcon registry value. Only a
 * value reading ENABLED in any letter case turns it on.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public class TrayIconChecker : ITrayIconChecker
    {
		private const string REGISTRY_KEY_ENABLED = "ENABLED";
		private readonly IWindowsRegistry _windowsRegistry;

        public TrayIconChecker(IWindowsRegistry windowsRegistry)
        {
	        _windowsRegistry = windowsRegistry;
        }

        public bool Enabled 
        { 
	        get
	        {
		        var trayIcon = _windowsRegistry.GetKeyValue("TrayIcon", false);
				// The empty check runs first, so a missing value gives false, and "enabled" or
				// "Enabled" also match.
				return trayIcon.IsNotEmpty() && trayIcon.ToUpperInvariant() == REGISTRY_KEY_ENABLED;
			}
		}

	}
}
