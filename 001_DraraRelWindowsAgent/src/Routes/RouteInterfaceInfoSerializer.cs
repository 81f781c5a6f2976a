/*
 * Converts a DefaultRouteInterfaceInfo to and from one semicolon-separated line of six fields.
 * Only the index, protocol, DHCP flag, DNS servers, DHCP network hint and name are kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.Routes
{
  public class RouteInterfaceInfoSerializer : IRouteInterfaceInfoSerializer
  {
    private const int SEGMENTS_MIN_LENGTH = 6;

    #region IRouteInterfaceInfoSerializer Members

    public string Serialize(DefaultRouteInterfaceInfo interfaceInfo)
    {
      return string.Format("{0};{1};{2};{3};{4};{5}",
      interfaceInfo.Index,
      (int) interfaceInfo.InterfaceProtocol,
      interfaceInfo.Dhcp,
      string.Join(",", interfaceInfo.DnsServers ?? Enumerable.Empty<string>()),
      interfaceInfo.DhcpNetworkHint ?? String.Empty,
      (interfaceInfo.Name ?? String.Empty).Replace(';', ',')
      );
    }

    /// <summary>
    /// Returns null rather than throwing when there are fewer than six segments, when the index,
    /// protocol or DHCP flag fails to parse, or when the protocol number is not a defined
    /// InterfaceProtocolType; any extra segments are ignored.
    /// </summary>
    public DefaultRouteInterfaceInfo Deserialize(string serial)
    {
      var segments = serial.ToList(';');

      int index;
      int protocol;
      bool dhcp;

      return (segments.Count() < SEGMENTS_MIN_LENGTH
              || !int.TryParse(segments.ElementAt(0), out index)
              || !int.TryParse(segments.ElementAt(1), out protocol)
              || !Enum.IsDefined(typeof (InterfaceProtocolType), protocol)
              || !bool.TryParse(segments.ElementAt(2), out dhcp))            
        ? null
        : new DefaultRouteInterfaceInfo()
        {
          Index = index,
          InterfaceProtocol = (InterfaceProtocolType) protocol,
          Dhcp = dhcp,
          DnsServers = ParseIpAddresses(segments.ElementAt(3)),
          DhcpNetworkHint = ParseDhcpNetworkHint(segments.ElementAt(4)),
          Name = segments.ElementAt(5),
        };
    }


    /// <summary>
    /// Drops each comma-separated entry that IPAddress.TryParse rejects; the filter is lazy and
    /// runs again each time the result is enumerated.
    /// </summary>
    public IEnumerable<string> ParseIpAddresses(string segment)
    {
      return segment.ToList(',').Where(o =>
      {
        IPAddress address;
        return IPAddress.TryParse(o, out address);
      });
    }

    #endregion

    private string ParseDhcpNetworkHint(string segment)
    {
      return !segment.IsNotEmpty() ? null : segment;
    }
  }
}
