/*
 * Typed view of the server entries in the tlsDnsServers section. Each entry is created as a
 * TlsDnsServerElement and keyed by its Name, and it can be read or replaced either by position or
 * by that name.
 */
using System.Configuration;
using System.Linq;

namespace DraraRel.WindowsAgent.Configurations.TlsDnsServersConfiguration
{
    [ConfigurationCollection(typeof(TlsDnsServerElement), AddItemName = "server")]
    public class TlsDnsServerCollection : ConfigurationElementCollection //deriving from System.Configuration.ConfigurationElementCollection
    {
        // Indexer for Adding Values to Collection
        public TlsDnsServerElement this[int index]
        {
            get
            {
                return (TlsDnsServerElement)BaseGet(index);
            }
            // Replacing by position removes the old element at index and inserts the new one at
            // the same index, so the order of entries is kept.
            set
            {
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        //Indexer for get Collection value on the bases of Key
        public new TlsDnsServerElement this[string key]
        {
            get
            {
                return (TlsDnsServerElement)BaseGet(key);
            }
            // Replacing by name removes any element with that key and then appends the new one at
            // the end, so its position in the collection can change.
            set
            {
                if (BaseGet(key) != null)
                {
                    BaseRemoveAt(BaseIndexOf(BaseGet(key)));
                }
                BaseAdd(value);
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new TlsDnsServerElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TlsDnsServerElement)element).Name;
        }
    }
}
