using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Routes
{
    /// <summary>
    /// Two entries are the same when they describe one interface index and protocol.
    /// </summary>
    public class DefaultRouteInterfaceInfoComparer : IEqualityComparer<DefaultRouteInterfaceInfo>
    {
        public bool Equals(DefaultRouteInterfaceInfo x, DefaultRouteInterfaceInfo y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            return x != null && y != null && x.Index == y.Index && x.InterfaceProtocol == y.InterfaceProtocol;
        }

        public int GetHashCode(DefaultRouteInterfaceInfo obj)
        {
            return obj.Index * 31 + (int)obj.InterfaceProtocol;
        }
    }
}
