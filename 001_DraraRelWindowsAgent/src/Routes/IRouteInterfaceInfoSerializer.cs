/*
 * Converts a DefaultRouteInterfaceInfo to and from a string, and splits a segment into IP address
 * strings.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Routes
{
    public interface IRouteInterfaceInfoSerializer
    {
        string Serialize(DefaultRouteInterfaceInfo interfaceInfo);

        DefaultRouteInterfaceInfo Deserialize(string serial);

        IEnumerable<string> ParseIpAddresses(string segment);
    }
}
