/*
 * Builds one LocalDomainsManager per protocol, passing through the shared dependencies and a
 * starting global list. That list is the configured local domains of the protocol followed by the
 * entries of the registry's DNSDomainSuffixList value.
 */
using System.Linq;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Extensions;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.Interfaces;
using log4net;

namespace DraraRel.WindowsAgent.LocalDomains
{
    /// <summary>
    /// Seeds each manager's global list with the configured local domains of its protocol and the
    /// registry's comma-separated DNSDomainSuffixList.
    /// </summary>
    public class LocalDomainsManagerFactory : ILocalDomainsManagerFactory
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsClientFactory _dnsClientFactory;
        private readonly IInconclusiveDNSResolutionStrategy _inconclusiveDNSResolutionStrategy;
        private readonly INetworkAdapterProvider _networkAdapterProvider;

        public LocalDomainsManagerFactory(ILog logger, IConfiguration configuration, IWindowsRegistry windowsRegistry,
            IDnsClientFactory dnsClientFactory, IInconclusiveDNSResolutionStrategy inconclusiveDNSResolutionStrategy,
            INetworkAdapterProvider networkAdapterProvider)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsClientFactory = dnsClientFactory;
            _inconclusiveDNSResolutionStrategy = inconclusiveDNSResolutionStrategy;
            _networkAdapterProvider = networkAdapterProvider;
        }

        public ILocalDomainsManager Create(InterfaceProtocolType protocol)
        {
            // The registry value is read when Create runs, so later changes to it reach only
            // managers created afterwards; a missing value is treated as an empty string.
            var domains = _configuration.LocalDomains(protocol)
                .Concat((_windowsRegistry.GetKeyValue(WindowsRegistryKey.DNSDomainSuffixList) ?? string.Empty).ToList(','));
            // LocalDomain normalizes the combined list, dropping blanks and repeats, so overlap
            // between configuration and registry is harmless.
            return new LocalDomainsManager(_logger, _configuration, _dnsClientFactory, _inconclusiveDNSResolutionStrategy,
                _networkAdapterProvider, protocol, domains);
        }
    }
}
