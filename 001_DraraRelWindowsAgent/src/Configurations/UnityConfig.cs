/*
 * Builds the dependency injection container for the agent: it creates a Unity container, adds the
 * log4net extension, maps each service interface to the class that implements it and returns the
 * container for the caller to resolve from. Nothing is constructed here. Unity builds a class only
 * when it, or something that depends on it, is resolved, following constructor parameters through
 * these mappings. So a missing mapping or a failing constructor shows up at that Resolve call, not
 * here. FailOpenManager is the one shared instance; every other mapping yields a fresh object on
 * each resolve.
 */
using DraraRel.WindowsAgent.Api;
using DraraRel.WindowsAgent.Api.Builders;
using DraraRel.WindowsAgent.Api.ErrorHandlers;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Dns;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Common.Utils;
using DraraRel.WindowsAgent.Common.Windows;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Diagnostics;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Dns.Edns0;
using DraraRel.WindowsAgent.Dns.Queries;
using DraraRel.WindowsAgent.LocalDomains;
using DraraRel.WindowsAgent.Networks.Adapters;
using DraraRel.WindowsAgent.Networks.HyperV;
using DraraRel.WindowsAgent.Networks.Interfaces;
using DraraRel.WindowsAgent.Networks.IpVersions;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Routes;
using DraraRel.WindowsAgent.Security;
using DraraRel.WindowsAgent.Utils;
using DraraRel.WindowsAgent.Windows;
using DraraRel.WindowsAgent.WindowsRegistries;
using Unity;
using Unity.log4net;

namespace DraraRel.WindowsAgent.Configurations
{
    public static class UnityConfig
    {
        public static IUnityContainer RegisterComponents()
        {
            var unityContainer = new UnityContainer();

            // Supplies the ILog instances that constructors such as CertificateValidator,
            // PgpEncryptor and WindowsRegistry ask for with the Dependency attribute. ILog has no
            // mapping of its own below, so this extension must be added before those types are
            // resolved.
            unityContainer.AddNewExtension<Log4NetExtension>();

            // RegisterSingleton keeps one FailOpenManager for the container's lifetime, so any
            // state it holds is shared by every object that receives IFailOpenManager.
            unityContainer.RegisterSingleton<IFailOpenManager, FailOpenManager>();
            // RegisterType without a lifetime manager is transient in Unity: each injection gets
            // its own new object, so these classes share no state through the container.
            unityContainer.RegisterType<IConfiguration, Configuration>();
            unityContainer.RegisterType<IWindowsAgent, WindowsAgent>();
            unityContainer.RegisterType<IProcessExecuter, ProcessExecuter>();
            unityContainer.RegisterType<IManagementObjectProvider, ManagementObjectProvider>();
            unityContainer.RegisterType<IRouteInterfaceInfoStorage, RouteInterfaceInfoStorage>();
            unityContainer.RegisterType<IRouteInterfaceInfoSerializer, RouteInterfaceInfoSerializer>();
            // Written with its full namespace so the mapping names the WindowsRegistry subclass
            // that logs failed writes and takes its default key from IConfiguration.
            unityContainer.RegisterType<IWindowsRegistry, DraraRel.WindowsAgent.WindowsRegistries.WindowsRegistry>();
            unityContainer.RegisterType<IDnsSettingsManager, DnsSettingsManager>();
            unityContainer.RegisterType<IDnsServersManager, DnsServersManager>();
            unityContainer.RegisterType<IClient, Client>();
            unityContainer.RegisterType<IFileManager, FileManager>();
            unityContainer.RegisterType<IJsonSerializer, JsonSerializer>();
            unityContainer.RegisterType<ILocalDomainsManagerFactory, LocalDomainsManagerFactory>();
            unityContainer.RegisterType<IApiAgent, ApiAgent>();
            unityContainer.RegisterType<IApiRequestBuilder, ApiRequestBuilder>();
            unityContainer.RegisterType<IApiErrorHandler, ApiErrorHandler>();
            unityContainer.RegisterType<IDnsClientFactory, DnsClientFactory>();
            unityContainer.RegisterType<INetworkAdapterProvider, NetworkAdapterProvider>();
            unityContainer.RegisterType<INetworkInterfaceProvider, NetworkInterfaceProvider>();
            unityContainer.RegisterType<IPgpEncryptor, PgpEncryptor>();
            unityContainer.RegisterType<IManagementInstrumentation, ManagementInstrumentation>();
            unityContainer.RegisterType<IUniqueMachineIdentifier, UniqueMachineIdentifier>();
            unityContainer.RegisterType<IUserAccountProvider, UserAccountProvider>();
            unityContainer.RegisterType<IRouteInterfaceInfoBuilder, RouteInterfaceInfoBuilder>();
            unityContainer.RegisterType<INetworkRoutesProvider, NetworkRoutesProvider>();
            unityContainer.RegisterType<IDnsProxy, DnsProxy>();
            unityContainer.RegisterType<IEdns0OptionsProvider, Edns0OptionsProvider>();
            unityContainer.RegisterType<IAutoUpdateRunner, AutoUpdateRunner>();
            unityContainer.RegisterType<IWindowsAgentRegistrator, WindowsAgentRegistrator>();
            unityContainer.RegisterType<IQueryProcessor, QueryProcessor>();
            unityContainer.RegisterType<ILocalHostManager, LocalHostManager>();
            unityContainer.RegisterType<IDnsServersPinger, DnsServersPinger>();
            unityContainer.RegisterType<IEventLogger, EventLogger>();
            unityContainer.RegisterType<IApiRequestor, ApiRequestor>();
            unityContainer.RegisterType<INetworkListenersProvider, NetworkListenersProvider>();
            unityContainer.RegisterType<IEnvironmentProvider, EnvironmentProvider>();
            unityContainer.RegisterType<ILocalResolverValidator, LocalResolverValidator>();
            unityContainer.RegisterType<ILocalDomainsSynchronizer, LocalDomainsSynchronizer>();
            unityContainer.RegisterType<IIpVersionDetector, IpVersionDetector>();
            unityContainer.RegisterType<IAddressPinger, AddressPinger>();
            unityContainer.RegisterType<IInconclusiveDNSResolutionStrategy, InconclusiveDNSResolutionStrategy>();
            unityContainer.RegisterType<INetworkAvailabilityChecker, NetworkAvailabilityChecker>();
            unityContainer.RegisterType<IDiagnosticsDownloader, DiagnosticsDownloader>();
            unityContainer.RegisterType<ICertificateValidator, CertificateValidator>();
            unityContainer.RegisterType<IServiceManager, ServiceManager>();
            unityContainer.RegisterType<IHyperVManager, HyperVManager>();
            unityContainer.RegisterType<IWin32Api, Win32Api>();

            // The caller owns the returned container and resolves the agent's objects from it.
            return unityContainer;
        }
    }
}
