/*
 * Decides whether inconclusive DNS resolution should be ignored, preferring a registry value named
 * IgnoreInconclusiveDNSResolution over the configuration setting of the same name.
 */
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Dns
{
    public class InconclusiveDNSResolutionStrategy : IInconclusiveDNSResolutionStrategy
    {
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;

        public InconclusiveDNSResolutionStrategy(IConfiguration configuration, IWindowsRegistry windowsRegistry)
        {
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
        }

        /// <summary>
        /// The registry is read again on every access, so a changed registry value takes effect
        /// without rebuilding this object; the configuration value is used only when IsNotEmpty
        /// reports the registry string as not present.
        /// </summary>
        public bool Ignore
        {
            get
            {
                var flag = GetRegistryIgnoreFlag();
                if (!flag.IsNotEmpty())
                    return _configuration.IgnoreInconclusiveDNSResolution;
                return flag.TryTo<bool>();
            }
        }

        private string GetRegistryIgnoreFlag()
        {
            return _windowsRegistry.GetKeyValue("IgnoreInconclusiveDNSResolution", false);
        }
    }
}
