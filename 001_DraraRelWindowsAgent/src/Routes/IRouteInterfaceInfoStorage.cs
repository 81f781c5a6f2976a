/*
 * Stores a set of DefaultRouteInterfaceInfo and reads stored entries back, either all of them or
 * by an int index; a separate method writes a given set to the registry.
 */
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Routes
{
    public interface IRouteInterfaceInfoStorage
    {
        void StoreInterfaceInfo(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos);

        IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(int index);

        IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos();

        void WriteRegistryValues(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos);
    }
}
