/*
 * Route-level operations: listing default-route interfaces, comparing current and original lists
 * into a NetworkUpdateInfo, and printing their changes. It also offers two interface-wide DNS
 * actions: a proxy-address cleanup with optional background retry, and a renewal.
 */
using DraraRel.WindowsAgent.Routes;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Networks.Routes
{
    public interface INetworkRoutesProvider
    {
        IEnumerable<DefaultRouteInterfaceInfo> GetNetDefaultRoutes();

        void CleanInterfacesDnsProxyAddress(bool retryInBackground);

        NetworkUpdateInfo IsNetworkUpdateRequire(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces,
            IEnumerable<DefaultRouteInterfaceInfo> originalRouteInterfaces);

        void PrintNetworkChanges(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos,
            IEnumerable<DefaultRouteInterfaceInfo> originalInterfaceInfos);

        void RenewInterfacesDns();
    }
}
