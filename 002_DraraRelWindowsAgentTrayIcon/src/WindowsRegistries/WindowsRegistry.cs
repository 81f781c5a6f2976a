/*
 * Registry accessor whose default key is set from the configured HKLM registry key; everything
 * else is inherited.
 */
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.TrayIcon.Configurations;

namespace DraraRel.WindowsAgent.TrayIcon.WindowsRegistries
{
    public class WindowsRegistry : WindowsRegistryBase
    {
    public WindowsRegistry(IConfiguration configuration)
    {
      DefaultWindowsRegistryKey = configuration.WindowsHKLMRegistryKey;
    }
  }
}
