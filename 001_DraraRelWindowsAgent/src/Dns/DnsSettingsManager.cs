/*
 * Restores saved per-interface DNS server settings from a base64 registry value, and removes DNS
 * suffixes that default-route interfaces share. The two public restore entry points read a
 * registry value and decode it. They choose a format by its "v2|" prefix, pass it to the V1 or V2
 * restore path and then blank the value so it is used once. V1 holds one ';'-separated IPv4
 * record. V2 holds '|'-separated serialized interface records, each written back through the DNS
 * servers manager inside a retry loop. UnionDnsSettings edits the given interface objects in place
 * rather than returning new ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Routes;
using log4net;

namespace DraraRel.WindowsAgent.Dns
{
    public class DnsSettingsManager : IDnsSettingsManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IRouteInterfaceInfoSerializer _routeInterfaceInfoSerializer;
        private readonly IDnsServersManager _dnsServersManager;
        private readonly IIpVersionDetector _ipVersionDetector;

        /// <summary>
        /// Fewest ';'-separated fields a V1 record may have: fields 0, 1 and 3 are read, so a
        /// shorter record is ignored.
        /// </summary>
        private const int SETTINGS_MIN_LENGTH_V1 = 4;

        public DnsSettingsManager(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IRouteInterfaceInfoSerializer routeInterfaceInfoSerializer, IDnsServersManager dnsServersManager,
            IIpVersionDetector ipVersionDetector)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _routeInterfaceInfoSerializer = routeInterfaceInfoSerializer;
            _dnsServersManager = dnsServersManager;
            _ipVersionDetector = ipVersionDetector;
        }

        /// <summary>
        /// Reads the normal saved value and does nothing when it is empty. After the V1 or V2
        /// restore returns, the value is blanked even if some interface restores failed, because
        /// failed SetDnsServers calls are logged rather than rethrown.
        /// </summary>
        public void RestoreOriginalSettings(bool retryInBackground)
        {
            var originalSettings = _windowsRegistry.GetKeyValue("CurrentValues", false);
            if (originalSettings.IsNotEmpty())
            {
                var originalValues = originalSettings.FromBase64();

                if (SettingsVersion(originalValues) == ValueVersion.V2)
                {
                    RestoreOriginalSettingsV2(originalValues, false, retryInBackground);
                }
                else
                {
                    RestoreOriginalSettingsV1(originalValues, retryInBackground);
                }

                _windowsRegistry.SetKeyValue("CurrentValues", string.Empty);
            }
        }

        /// <summary>
        /// The backup is restored only when IPv6 is supported and the data is V2, and then the
        /// normal "CurrentValues" entry is blanked too. A non-empty backup without IPv6 support, or
        /// in V1 format, is not restored but is still cleared.
        /// </summary>
        public void RestoreOriginalSettingsFromInstallerBackup(bool retryInBackground)
        {
            var originalSettingsBackup = _windowsRegistry.GetKeyValue("CurrentValuesInstallerBackup", false);
            if (originalSettingsBackup.IsEmpty()) return;

            if (_ipVersionDetector.IsSupportIpv6())
            {
                var originalValuesBackup = originalSettingsBackup.FromBase64();

                if (SettingsVersion(originalValuesBackup) == ValueVersion.V2)
                {
                    RestoreOriginalSettingsV2(originalValuesBackup, true, retryInBackground);
                        
                    _windowsRegistry.SetKeyValue("CurrentValues", string.Empty);
                }
            }

            _windowsRegistry.SetKeyValue("CurrentValuesInstallerBackup", string.Empty);
        }

        /// <summary>
        /// Field 0 is the interface index, field 1 the DNS server list and field 3 the DHCP network
        /// hint; field 2 is not read. A record with fewer than four fields or a non-integer first
        /// field is skipped without logging.
        /// </summary>
        public void RestoreOriginalSettingsV1(string originalValues, bool retryInBackground)
        {
            var values = originalValues.ToList(';');
            int networkInterfaceIndex;
            if (values.Count() < SETTINGS_MIN_LENGTH_V1 || !int.TryParse(values.First(), out networkInterfaceIndex))
            {
                return;
            }

            var originalDnsServers = _routeInterfaceInfoSerializer.ParseIpAddresses(values.ElementAt(1));
            var dhcpNetworkHint = values.ElementAt(3);

            try
            {
                _logger.Debug($"Restoring original IPv4 DNS servers for interface {networkInterfaceIndex} ...");

                // An empty parsed server list is passed as null rather than as an empty array.
                _dnsServersManager.SetDnsServers(networkInterfaceIndex, InterfaceProtocolType.Ipv4,
                    originalDnsServers.IsNotEmpty() ? originalDnsServers.ToArray() : null,
                    dhcpNetworkHint, retryInBackground);

                _logger.Debug($"Original IPv4 DNS servers restored for interface {networkInterfaceIndex}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Can't restore original IPv4 DNS settings for interface {networkInterfaceIndex}", ex);
            }
        }

        /// <summary>
        /// The first '|' token must equal ValueVersion.V2 or nothing is restored, so callers that
        /// bypass SettingsVersion are still checked.
        /// </summary>
        public void RestoreOriginalSettingsV2(string originalValues, bool fromInstallerBackup, bool retryInBackground)
        {
            var serializedInterfaceInfos = originalValues.ToList('|');
            if (serializedInterfaceInfos.IsEmpty() || serializedInterfaceInfos.First() != ValueVersion.V2) return;

            // Deferred query: each record is deserialized only while the restore loop runs, and
            // records that deserialize to null are dropped.
            var interfaceInfos = serializedInterfaceInfos.Skip(1).Select(o => _routeInterfaceInfoSerializer.Deserialize(o)).Where(o => o != null);

            if (fromInstallerBackup)
            {
                RestoreOriginalSettingsV2FromInstallerBackup(interfaceInfos, retryInBackground);
                return;
            }

            RestoreOriginalSettingsV2(interfaceInfos, retryInBackground);
        }

        /// <summary>
        /// Each interface goes through the usual retry loop first. After that, a DHCP interface
        /// whose record lists DNS servers has its current servers compared against that record.
        /// </summary>
        private void RestoreOriginalSettingsV2FromInstallerBackup(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, bool retryInBackground)
        {
            _logger.Debug("=== Trying to restore interface DNS settings from installer backup ===");
            
            foreach (var interfaceInfo in interfaceInfos)
            {
                // The retry count and interval come from the backup-specific settings, and only
                // the result's protocol text is used, for logging.
                var restoreSettingsResult = RestoreOriginalSettingsV2(interfaceInfo, _configuration.RestoreSettingsFromBackupRetries, _configuration.RestoreSettingsFromBackupRetriesInterval);

                if (interfaceInfo.Dhcp && !interfaceInfo.DnsServers.IsEmpty())
                {
                    var installerRestoredAddresses = _dnsServersManager.GetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol);

                    var metadataIsEmpty = installerRestoredAddresses.IsEmpty();
                    var metadataIsNotIntersect = installerRestoredAddresses.IsNotIntersect(interfaceInfo.DnsServers);

                    if (metadataIsEmpty)
                    {
                        _logger.Debug($"Original {restoreSettingsResult.InterfaceProtocol} DNS servers for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) were static (current blank), updating ...");
                    }

                    if (metadataIsNotIntersect)
                    {
                        _logger.Debug($"Original {restoreSettingsResult.InterfaceProtocol} DNS servers for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) were static (current DHCP), updating ...");
                    }

                    // The record's DnsServers, not the result's OriginalDnsServers, are written
                    // when the interface now has no servers or IsNotIntersect reports no overlap
                    // with the record. Exceptions from GetDnsServers or SetDnsServers are not
                    // caught in this method.
                    if (metadataIsEmpty || metadataIsNotIntersect)
                    {
                        _dnsServersManager.SetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol,
                            interfaceInfo.DnsServers, interfaceInfo.DhcpNetworkHint, retryInBackground);
                    }
                }
            }

            _logger.Debug("=== Restore interface DNS settings from installer backup done ===");
        }

        /// <summary>
        /// An interface that still fails after the configured retries gets one final SetDnsServers
        /// call that passes retryInBackground through. That call has its own try/catch, so one
        /// interface's failure does not stop the rest.
        /// </summary>
        private void RestoreOriginalSettingsV2(IEnumerable<DefaultRouteInterfaceInfo> interfaceInfos, bool retryInBackground)
        {
            foreach (var interfaceInfo in interfaceInfos)
            {
                var restoreSettingsResult = RestoreOriginalSettingsV2(interfaceInfo, _configuration.RestoreSettingsRetries, _configuration.RestoreSettingsRetriesInterval);

                if (!restoreSettingsResult.Success)
                {
                    _logger.Debug($"Last attempt of restoring original {restoreSettingsResult.InterfaceProtocol} DNS servers for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) ...");

                    try
                    {
                        if (_dnsServersManager.SetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol,
                            restoreSettingsResult.OriginalDnsServers, interfaceInfo.DhcpNetworkHint, retryInBackground))
                        {
                            _logger.Debug($"Original {restoreSettingsResult.InterfaceProtocol} DNS servers restored for interface {interfaceInfo.Name} (#{interfaceInfo.Index})");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error($"Can't restore original {restoreSettingsResult.InterfaceProtocol} DNS settings for interface {interfaceInfo.Name} (#{interfaceInfo.Index})", ex);
                    }
                }
            }
        }

        /// <summary>
        /// Retry helper for both V2 modes. The servers to write come from the record's
        /// OriginalDnsServers, given the listening addresses configured for its protocol; an empty
        /// result is logged as "DHCP". The background-retry flag passed here is false, so all
        /// retrying happens in this loop.
        /// </summary>
        private RestoreSettingsResult RestoreOriginalSettingsV2(DefaultRouteInterfaceInfo interfaceInfo, int retries, int interval)
        {
            var interfaceProtocol = interfaceInfo.InterfaceProtocol.ToIpString();
            var listeningAddresses = _configuration.ListeningAddresses(interfaceInfo.InterfaceProtocol);
            var originalDnsServers = interfaceInfo.OriginalDnsServers(listeningAddresses);
            var originalInterfaceServersString = originalDnsServers.IsNotEmpty() ? string.Join(", ", originalDnsServers) : "DHCP";
            
            var attempt = 1;
            var success = false;
            
            do
            {
                // The first try has no wait, and each later try sleeps interval seconds. For
                // example, with retries 3 and interval 2 there are up to three calls, with a 2 s
                // wait before the second and third, 4 s of sleep at most.
                if (attempt > 1)
                {
                    Thread.Sleep(interval*1000);
                }

                _logger.Debug($"Restoring original {interfaceProtocol} DNS servers for interface {interfaceInfo.Name} (#{interfaceInfo.Index}) [{originalInterfaceServersString}] (try {attempt} of {retries}) ...");

                // A thrown exception counts as a failed attempt, and the loop goes on.
                try
                {
                    success = _dnsServersManager.SetDnsServers(interfaceInfo.Index, interfaceInfo.InterfaceProtocol,
                        originalDnsServers, interfaceInfo.DhcpNetworkHint, false);
                }
                catch (Exception ex)
                {
                    _logger.Error($"Can't restore original {interfaceProtocol} DNS settings for interface {interfaceInfo.Name} (#{interfaceInfo.Index})", ex);
                }

                if (success)
                {
                    _logger.Debug($"Original {interfaceProtocol} DNS servers restored for interface {interfaceInfo.Name} (#{interfaceInfo.Index})");
                }

                attempt++;
            } while (!success && attempt <= retries);

            return new RestoreSettingsResult
            {
                Success = success,
                InterfaceProtocol = interfaceProtocol,
                OriginalDnsServers = originalDnsServers
            };
        }

        /// <summary>
        /// Only a value starting with "v2|" counts as V2; any other value, including an empty
        /// string, falls back to V1.
        /// </summary>
        public string SettingsVersion(string values)
        {
            return !values.StartsWith("v2|") ? ValueVersion.V1 : ValueVersion.V2;
        }

        /// <summary>
        /// In case DHCP enabled on several active interfaces A and B,
        /// and each of them contains suffix C,
        /// remove duplicated static suffixes in moment of union.
        /// </summary>
        public void UnionDnsSettings(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            // Both stripping passes must run before UpdateUniqueDnsSuffixes, which rebuilds each
            // unique set from the already stripped lists. routeInterfaces is enumerated several
            // times, so the edits persist only if it yields the same objects each time.
            UnionStaticDnsSuffixes(routeInterfaces);
            UnionNetworkDnsSuffixes(routeInterfaces);
            UpdateUniqueDnsSuffixes(routeInterfaces);
        }

        private void UnionStaticDnsSuffixes(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            // Aggregating Intersect over every interface with static suffixes gives the suffixes
            // they all share, which are then removed from each. For example, A {x, y} and B {y, z}
            // share {y}, leaving A {x} and B {z}.
            var interfaceStaticSuffixesQuery = routeInterfaces.Where(o => o.InterfaceDnsSuffixes.IsNotEmpty());
            var staticDnsSuffixUnion = interfaceStaticSuffixesQuery.IsNotEmpty() ? interfaceStaticSuffixesQuery.Select(o => o.InterfaceDnsSuffixes).Aggregate((x, y) => x.Intersect(y)) : Enumerable.Empty<string>();
            
            if (staticDnsSuffixUnion.IsNotEmpty())
            {
                // The shared set was built eagerly by Aggregate from the original sequences.
                // Replacing each interface's sequence with a lazy Except therefore leaves the set
                // being removed unchanged.
                foreach (var interfaceInfo in interfaceStaticSuffixesQuery)
                {
                    interfaceInfo.InterfaceDnsSuffixes = interfaceInfo.InterfaceDnsSuffixes.Except(staticDnsSuffixUnion);
                }
            }
        }

        private void UnionNetworkDnsSuffixes(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            // Same intersection pass as for static suffixes, applied to DnsSuffixSearchOrder.
            var interfaceNetworkSuffixesQuery = routeInterfaces.Where(o => o.DnsSuffixSearchOrder.IsNotEmpty());
            var networkDnsSuffixUnion = interfaceNetworkSuffixesQuery.IsNotEmpty() ? interfaceNetworkSuffixesQuery.Select(o => o.DnsSuffixSearchOrder).Aggregate((x, y) => x.Intersect(y)) : Enumerable.Empty<string>();

            if (networkDnsSuffixUnion.IsNotEmpty())
            {
                foreach (var interfaceInfo in interfaceNetworkSuffixesQuery)
                {
                    interfaceInfo.DnsSuffixSearchOrder = interfaceInfo.DnsSuffixSearchOrder.Except(networkDnsSuffixUnion);
                }
            }
        }

        private void UpdateUniqueDnsSuffixes(IEnumerable<DefaultRouteInterfaceInfo> routeInterfaces)
        {
            var interfaceUniqueSuffixesQuery = routeInterfaces.Where(o => o.InterfaceDnsSuffixes.IsNotEmpty() || o.DnsSuffixSearchOrder.IsNotEmpty());
            foreach (var interfaceInfo in interfaceUniqueSuffixesQuery)
            {
                // Null lists are treated as empty before the union.
                var interfaceDnsSuffixes = interfaceInfo.InterfaceDnsSuffixes ?? Enumerable.Empty<string>();
                var dnsSuffixSearchOrder = interfaceInfo.DnsSuffixSearchOrder ?? Enumerable.Empty<string>();

                // Union keeps each suffix once, with static ones first: static {x} and search
                // order {x, z} give {x, z}.
                interfaceInfo.UniqueDnsSuffixes = interfaceDnsSuffixes.Union(dnsSuffixSearchOrder);
            }
        }
    }
}
