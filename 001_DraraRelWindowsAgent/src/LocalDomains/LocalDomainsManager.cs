/*
 * Maps a queried name to the DNS client that should resolve it, for one protocol only.
 * AddInterface is called once per interface: it keeps that interface's parseable servers of the
 * manager's address family, gives its unique suffixes a dedicated client, and merges its search
 * suffixes and servers into the shared global list, rebuilding the global client each time.
 * GetLocalDomainClients tries the per-interface entries in the order they were added, then the
 * global list, and returns null when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Routes;
using log4net;

namespace DraraRel.WindowsAgent.LocalDomains
{
    /// <summary>
    /// Local domains of one protocol. An interface's unique suffixes get a client of their own
    /// (the dashboard's fake interface among them, listed under its name in OtherDomains); its
    /// search suffixes join the global list, served by the pooled servers of every interface,
    /// internal addresses first. Per-interface entries are tried before the global list.
    /// </summary>
    public class LocalDomainsManager : ILocalDomainsManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;
        private readonly INetworkAdapterProvider _networkAdapterProvider;
        private readonly InterfaceProtocolType _protocol;
        /// <summary>
        /// A list rather than a dictionary because order matters: the first entry whose suffixes
        /// match wins, and a second call for the same interface appends another entry.
        /// </summary>
        private readonly List<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>> _perInterface = new List<KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>>();
        /// <summary>
        /// Grows across calls and is never pruned; insertion order is kept and later becomes the
        /// tie-break within the internal-first ordering.
        /// </summary>
        private readonly List<IPAddress> _globalServers = new List<IPAddress>();
        /// <summary>
        /// Null until some interface contributes search suffixes, so a name matched only by the
        /// seeded GlobalDomains still yields null from GetLocalDomainClients before that.
        /// </summary>
        private LocalDomainsDnsClientWrapper _globalClients;

        public LocalDomainsManager(ILog logger, IConfiguration configuration, IDnsClientFactory dnsClientFactory,
            IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy, INetworkAdapterProvider networkAdapterProvider,
            InterfaceProtocolType protocol, IEnumerable<string> globalDomains)
        {
            _logger = logger;
            _configuration = configuration;
            _dnsClientFactory = dnsClientFactory;
            _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
            _networkAdapterProvider = networkAdapterProvider;
            _protocol = protocol;
            GlobalDomains = new LocalDomain(globalDomains);
        }

        public LocalDomain GlobalDomains { get; }

        public IDictionary<string, LocalDomain> OtherDomains { get; } = new Dictionary<string, LocalDomain>();

        public void AddInterface(DefaultRouteInterfaceInfo interfaceInfo)
        {
            try
            {
                // An interface of the other protocol, or one with no DNS servers, adds nothing.
                if (interfaceInfo.InterfaceProtocol != _protocol || interfaceInfo.DnsServers.IsEmpty())
                {
                    return;
                }

                var servers = interfaceInfo.DnsServers.Where(o => o.IsNotEmpty()).Distinct()
                    .Select(o => IPAddress.TryParse(o, out var address) ? address : null)
                    .Where(o => o != null && (int)o.AddressFamily == (int)_protocol)
                    .ToList();
                if (servers.IsEmpty())
                {
                    return;
                }

                if (interfaceInfo.UniqueDnsSuffixes.IsNotEmpty())
                {
                    var domains = new LocalDomain(interfaceInfo.UniqueDnsSuffixes);
                    _perInterface.Add(new KeyValuePair<LocalDomain, LocalDomainsDnsClientWrapper>(domains, CreateClients(servers, interfaceInfo.Fake)));

                    // Names from the dashboard's fake interface are also listed under that
                    // interface's name, merged with any earlier call for the same name.
                    if (interfaceInfo.Fake)
                    {
                        if (!OtherDomains.ContainsKey(interfaceInfo.Name))
                        {
                            OtherDomains.Add(interfaceInfo.Name, new LocalDomain());
                        }
                        OtherDomains[interfaceInfo.Name].AddDomains(interfaceInfo.UniqueDnsSuffixes);
                    }
                }

                // Null when the interface has no DnsSuffixes at all.
                var suffixes = interfaceInfo.DnsSuffixes?.Where(o => o.IsNotEmpty()).Distinct().ToList();
                if (suffixes.IsEmpty())
                {
                    return;
                }

                // Only servers not yet pooled are appended.
                _globalServers.AddRange(servers.Where(o => !_globalServers.Contains(o)));
                _globalClients = CreateClients(_globalServers.OrderBy(o => _networkAdapterProvider.IsInternalIpAddress(o) ? 0 : 1).ToList(), false);
                GlobalDomains.AddDomains(suffixes);
            }
            catch (Exception e)
            {
                _logger.Debug($"Failed to add local domains of interface {interfaceInfo.Name} (#{interfaceInfo.Index})", e);
            }
        }

        public bool IsLocalDomain(string domain)
        {
            return GetLocalDomainClients(domain) != null;
        }

        public LocalDomainsDnsClientWrapper GetLocalDomainClients(string domain)
        {
            if (domain.IsEmpty())
            {
                return null;
            }

            foreach (var perInterface in _perInterface)
            {
                if (perInterface.Key.IsLocalDomain(domain))
                {
                    return perInterface.Value;
                }
            }

            return GlobalDomains.IsLocalDomain(domain) ? _globalClients : null;
        }

        private LocalDomainsDnsClientWrapper CreateClients(List<IPAddress> servers, bool fake)
        {
            // The query timeout is split evenly across servers by integer division, so a timeout
            // of 3000 with three servers gives each 1000; servers is never empty here because both
            // callers check it.
            var client = _dnsClientFactory.Create(servers, _configuration.DnsQueryTimeout / servers.Count, true, true, false,
                _inconclusiveDNSResolutionStrategy.Ignore);
            return new LocalDomainsDnsClientWrapper(client, string.Join(", ", servers), fake);
        }
    }
}
