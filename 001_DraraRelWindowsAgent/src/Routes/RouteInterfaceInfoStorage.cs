/*
 * Persists interface information in the Windows registry as base64 text through the injected
 * registry wrapper, with each entry serialized and entries joined by '|'. StoreInterfaceInfo
 * merges new entries into the InterfaceInfo value, and the getters read that value back.
 * WriteRegistryValues replaces the CurrentValues value outright.
 */
using System.Collections.Generic;
using System.Linq;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;

namespace DraraRel.WindowsAgent.Routes
{
  public class RouteInterfaceInfoStorage : IRouteInterfaceInfoStorage
  {
    #region Injections

    private readonly IWindowsRegistry _windowsRegistry;
    private readonly IRouteInterfaceInfoSerializer _routeInterfaceInfoSerializer;

    public RouteInterfaceInfoStorage(
      IWindowsRegistry windowsRegistry,
      IRouteInterfaceInfoSerializer routeInterfaceInfoSerializer)
    {
      _windowsRegistry = windowsRegistry;
      _routeInterfaceInfoSerializer = routeInterfaceInfoSerializer;
    }

    #endregion

    #region IRouteInterfaceInfoStorage Members

    public void StoreInterfaceInfo(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
    {
      // Empty input leaves the stored value as it is instead of clearing it.
      if (interfaceInfos.IsEmpty()) return;

      var lastInfos = GetStoredInterfaceInfos();

      // Union keeps the first of any entries the comparer treats as equal, so an incoming entry
      // replaces its stored counterpart. The lazy merge is read out by string.Join before
      // SetKeyValue overwrites the value.
      var items = interfaceInfos.Union(lastInfos, new DefaultRouteInterfaceInfoComparer()).Select(o =>
      {
        return _routeInterfaceInfoSerializer.Serialize(o);
      });

      // We are encoding all data into a base64 string, avoiding future incompatibilities
      var serial = string.Join("|", items).ToBase64();
      _windowsRegistry.SetKeyValue("InterfaceInfo", serial);
    }

    public IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos(int index)
    {
      var interfaceInfos = GetStoredInterfaceInfos();
      // Zero or a negative index returns every stored entry.
      return index <= 0 ? interfaceInfos : interfaceInfos.Where(i => i.Index == index);
    }

    public IEnumerable<DefaultRouteInterfaceInfo> GetStoredInterfaceInfos()
    {
      // We are decoding all data from a base64 string
      var items = (_windowsRegistry.GetKeyValue("InterfaceInfo", false) ?? string.Empty).FromBase64().ToList('|');
      if (!items.IsNotEmpty()) return Enumerable.Empty<DefaultRouteInterfaceInfo>();

      // Entries the serializer rejects come back as null and are filtered out, so a damaged entry
      // hides only itself.
      return items.Select(o => { return _routeInterfaceInfoSerializer.Deserialize(o); }).Where(o => o != null);
    }

    public void WriteRegistryValues(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos)
    {
      var items = interfaceInfos.Select(o =>
      {
        return _routeInterfaceInfoSerializer.Serialize(o);
      });

      // We are encoding all data into a base64 string, avoiding future incompatibilities
      var serial = ("v2|" + string.Join("|", items)).ToBase64();
      _windowsRegistry.SetKeyValue("CurrentValues", serial);
    }
    #endregion
  }
}
