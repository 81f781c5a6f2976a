/*
 * Fills gaps in a tray status and turns the status into the title text and icon the tray shows.
 * SetDefaultStatus changes only fields that are empty and reads each one from its own registry
 * value. The hostname falls back to the machine name, and the other fields fall back to an empty
 * string. The two resolve methods read only IsRunning, IsEncrypted and ErrorCode, not the fields
 * filled in here.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.TrayIcons;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Properties;
using System.Drawing;
using DraraRel.WindowsAgent.Common.Windows;

namespace DraraRel.WindowsAgent.TrayIcon.TrayIcons
{
    public class TrayIconStatusManager : ITrayIconStatusManager
    {
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IEnvironmentProvider _environmentProvider;

        public TrayIconStatusManager(IWindowsRegistry windowsRegistry, IEnvironmentProvider environmentProvider)
        {
            _windowsRegistry = windowsRegistry;
            _environmentProvider = environmentProvider;
        }

        public void SetDefaultStatus(TrayIconStatus status)
        {
            // A null status is left alone and no registry value is read.
            if (status == null)
            {
                return;
            }

            // Hostname
            if (status.Hostname.IsEmpty())
            {
				var registryHostname = _windowsRegistry.GetKeyValue("Hostname", false);
				// A value the caller already set is kept. With no Hostname registry value, the
				// environment's MachineName is used instead.
				status.Hostname = registryHostname.IsNotEmpty() ? registryHostname : _environmentProvider.MachineName;
			}

            // Version
            if (status.Version.IsEmpty())
            {
	            var registryVersion = _windowsRegistry.GetKeyValue("Version", false);
                // Version, last sync and username have no second source, so a missing registry
                // value leaves them as empty strings.
                status.Version = registryVersion.IsNotEmpty() ? registryVersion : string.Empty;
            }

            // Last API Sync
            if (status.LastApiSync.IsEmpty())
            {
	            var registryLastApiSync = _windowsRegistry.GetKeyValue("LastApiSync", false);
                status.LastApiSync = registryLastApiSync.IsNotEmpty() ? registryLastApiSync : string.Empty;
            }

            // Username
            if(status.Username.IsEmpty())
            {
	            var registryUsername = _windowsRegistry.GetKeyValue("Username", false);
                status.Username = registryUsername.IsNotEmpty() ? registryUsername : string.Empty;
            }
        }

        public string ResolveStatusTitle(TrayIconStatus status)
        {
            // When running, encryption alone picks the title, and ErrorCode is read only when the
            // agent is not running.
            if (status.IsRunning)
            {
                return status.IsEncrypted ? 
                    string.Format(Resources.StatusTitle, Resources.StatusOnlineEncrypted) : 
                    string.Format(Resources.StatusTitle, Resources.StatusOnlineUnencrypted);
            }

            switch (status.ErrorCode)
            {
                case TrayIconStatusCode.NotRunning:
                    return string.Format(Resources.StatusTitle, Resources.StatusOffline);
                case TrayIconStatusCode.NotRunningLocalError:
                    return string.Format(Resources.StatusTitle, Resources.StatusOfflineLocalError);
                case TrayIconStatusCode.NotRunningRegistrationError:
                    return string.Format(Resources.StatusTitle, Resources.StatusOfflineRegistrationError);
            }

            // Any error code not matched above gets the plain offline title, the same as
            // NotRunning.
            return string.Format(Resources.StatusTitle, Resources.StatusOffline);
        }

        public Icon ResolveStatusIcon(TrayIconStatus status)
        {
            if (status.IsRunning)
            {
                // Green means running and encrypted, and blue means running unencrypted. Every
                // state that is not running shows red, whatever its error code.
                return status.IsEncrypted ? Resources.IconGreen : Resources.IconBlue;
            }

            return Resources.IconRed;
        }
    }
}
