/*
 * Exposes the tlsDnsServers section of the application configuration. When the section is absent,
 * GetConfig returns an empty instance instead of null, so callers can enumerate TlsDnsServers
 * without a null check.
 */
using System.Configuration;
using System.Linq;

namespace DraraRel.WindowsAgent.Configurations.TlsDnsServersConfiguration
{
    public class TlsDnsServerConfig : ConfigurationSection //derived from configuration section
    {
        public static TlsDnsServerConfig GetConfig()
        {
            return (TlsDnsServerConfig)ConfigurationManager.GetSection("tlsDnsServers") ?? new TlsDnsServerConfig();
        }
        [ConfigurationProperty("", IsDefaultCollection = true, IsRequired = false)]
        public TlsDnsServerCollection TlsDnsServers
        {
            get { return ((TlsDnsServerCollection)(base[""])); }
        }
    }
}
