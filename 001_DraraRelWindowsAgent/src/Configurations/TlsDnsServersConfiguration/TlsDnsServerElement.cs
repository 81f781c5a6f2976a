/*
 * Describes one configured server with a required name, which is its key in the collection, and a
 * required address string.
 */
using System.Configuration;

namespace DraraRel.WindowsAgent.Configurations.TlsDnsServersConfiguration
{
    public class TlsDnsServerElement : ConfigurationElement
    {
        [ConfigurationProperty("name", IsKey = true, IsRequired = true)]
        public string Name
        {
            get
            {
                return ((string)(base["name"]));
            }
            set
            {
                base["name"] = value;
            }
        }

        [ConfigurationProperty("address", IsRequired = true)]
        public string Address
        {
            get
            {
                return ((string)(base["address"]));
            }
            // Calling ToString on a null value throws before anything is stored.
            set
            {
                base["address"] = value.ToString();
            }
        }
    }
}
