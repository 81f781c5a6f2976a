/*
 * Persists default-route interface details in the registry as Base64-encoded UTF-8 text, with each
 * interface serialized by SerializeV2 and entries joined by '|'. StoreInterfaceInfo reads the
 * stored list back through GetStoredInterfaceInfo, merges it with freshly computed entries and
 * writes the result. WriteRegistryValues fills a separate registry value using the same encoding
 * but with a leading "v2" token.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using log4net;

namespace DraraRel.WindowsAgent.Utils
{
    internal static class Proxy
    {
        // Private fields
        private static readonly ILog Logger;

        // Constructor
        static Proxy()
        {
            // Initialize logger
            try
            {
                Logger = LogManager.GetLogger(typeof(Proxy));
            }
            catch (Exception) { throw new Exception("Cannot initialize logger"); }
        }

        public static void StoreInterfaceInfo(List<DefaultRouteInterfaceInfo> info)
        {
            // Check null case
            if(info == null || info.Count == 0)
            {
                // Null or empty input leaves the stored value untouched rather than clearing it.
                return;
            }

            // Load current stored info and prepare container for joined interface info, new ones first, we need
            // to keep last saved at first index for comparison later
            var storedInfo = GetStoredInterfaceInfo();
            var joinedInfo = new List<DefaultRouteInterfaceInfo>(storedInfo.Count + info.Count);
            joinedInfo.AddRange(info);

            // Iterate previously stored interface info, if one is not in newly computed add it to the joined info
            // to keep interfaces that were filtered for reasons not needed to be reviewed every time, but not
            // ones that no longer connect to the Internet
            foreach(var previous in storedInfo)
            {
                // A stored entry is kept only if no new entry has the same Index and
                // InterfaceProtocol. For example, stored {3, TAP} and {5, WAN} merged with new {3,
                // TAP} gives the new {3, TAP} followed by the stored {5, WAN}.
                if(!info.Exists(i =>
                {
                    // Consider same if index and type(TAP/WAN) match
                    return i.Index == previous.Index && i.InterfaceProtocol == previous.InterfaceProtocol;
                }))
                {
                    joinedInfo.Add(previous);
                }
            }

            // Serialize and Base64 encode joined data and save to registry
            var dataToSerialize = new List<string>(joinedInfo.Count);
            foreach(var dri in joinedInfo) {
                dataToSerialize.Add(dri.SerializeV2());
            }
            WindowsRegistry.InterfaceInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("|", dataToSerialize)));
        }

        public static List<DefaultRouteInterfaceInfo> GetStoredInterfaceInfo(int index = 0)
        {
            // A missing registry value is treated as an empty string. Any entry for which
            // FromV2Serialization returns null is skipped, not reported.
            var joinedSplit = Encoding.UTF8.GetString(Convert.FromBase64String(WindowsRegistry.InterfaceInfo ?? string.Empty)).Split('|');
            if (joinedSplit.Length == 0)
            {
                return new List<DefaultRouteInterfaceInfo>(0);
            }
            var outInfo = new List<DefaultRouteInterfaceInfo>(joinedSplit.Length);

            // Fill deserialized objects list
            for (int i = 0; i < joinedSplit.Length; i++)
            {
                var info = DefaultRouteInterfaceInfo.FromV2Serialization(joinedSplit[i]);
                if(info != null)
                {
                    outInfo.Add(info);
                }
            }

            // Filter and return matching info for required index if set
            if (index > 0)
            {
                // The default index 0, or any negative value, returns every entry. A positive
                // index keeps only entries with that Index.
                outInfo = outInfo.Where(i =>
                {
                    return i.Index == index;
                }).ToList();
            }

            return outInfo;
        }

        public static void WriteRegistryValues(List<DefaultRouteInterfaceInfo> info)
        {
            // Serialize new format
            var serializableValues = new List<string>(info.Count);
            foreach(var dri in info)
            {
                serializableValues.Add(dri.SerializeV2());
            }
            // Unlike InterfaceInfo, this value starts with a "v2" token. For example, two entries
            // A and B become "v2|A|B" before encoding.
            var serialized = $"v2|{String.Join("|", serializableValues)}";

            // Store Base64 encoded string
            WindowsRegistry.CurrentValues = Convert.ToBase64String(Encoding.UTF8.GetBytes(serialized));
        }
    }
}
