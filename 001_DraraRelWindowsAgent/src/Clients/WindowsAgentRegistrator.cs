/*
 * Makes sure the agent has a server-side registration at service start, blocking on the
 * asynchronous client calls. When the network is unavailable, it first restores the original DNS
 * settings and routes. It then either does nothing when the client is registered, reactivates it,
 * or registers it from scratch. Each attempt retries ordinary errors forever, waiting
 * DelayBetweenApiRequests seconds between tries. A ClientException ends the loop, and its error
 * stops the service through WindowsAgent. WindowsAgent must be set before Register is called,
 * because it supplies MachineId and StopService.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Dns;
using DraraRel.WindowsAgent.Exceptions;
using DraraRel.WindowsAgent.Networks.Routes;
using DraraRel.WindowsAgent.Utils;

namespace DraraRel.WindowsAgent.Clients
{
    public class WindowsAgentRegistrator : IWindowsAgentRegistrator
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IWindowsRegistry _windowsRegistry;
        private readonly IDnsSettingsManager _dnsSettingsManager;
        private readonly IClient _client;
        private readonly INetworkRoutesProvider _networkRoutesProvider;
        private readonly INetworkAvailabilityChecker _networkAvailabilityChecker;

        public WindowsAgentRegistrator(ILog logger,
                                       IConfiguration configuration,
                                       IWindowsRegistry windowsRegistry,
                                       IDnsSettingsManager dnsSettingsManager,
                                       IClient client,
                                       INetworkRoutesProvider networkRoutesProvider,
                                       INetworkAvailabilityChecker networkAvailabilityChecker)
        {
            _logger = logger;
            _configuration = configuration;
            _windowsRegistry = windowsRegistry;
            _dnsSettingsManager = dnsSettingsManager;
            _client = client;
            _networkRoutesProvider = networkRoutesProvider;
            _networkAvailabilityChecker = networkAvailabilityChecker;
        }

        public IWindowsAgent WindowsAgent { get; set; }

        public void Register()
        {
            // Task.Run(...).Result blocks until the check finishes, and any exception from it
            // arrives wrapped in an AggregateException.
            var isNetworkAvailable = Task.Run(async () => await _networkAvailabilityChecker.Available()).Result;
            if (!isNetworkAvailable)
            {
                _dnsSettingsManager.RestoreOriginalSettingsFromInstallerBackup(true);
                _dnsSettingsManager.RestoreOriginalSettings(true);
                _networkRoutesProvider.CleanInterfacesDnsProxyAddress(true);
                _networkRoutesProvider.RenewInterfacesDns();
            }

            Exception registrationException;

            // The three branches follow the client's registry state: registered means no API call,
            // a GUID without registration means reactivation, and anything else means a full
            // registration.
            if (_client.IsRegistered)
            {
                registrationException = null;
            }
            else if (_client.IsReactivationNeeded)
            {
                registrationException = ReactivateClient();
            }
            else
            {
                registrationException = RegisterClient();
            }

            if (registrationException != null)
            {
                _logger.Error("Can't start windows service", registrationException);
                WindowsAgent.StopService(registrationException);
            }
        }

        private Exception ReactivateClient()
        {
            Exception registrationException = null;
            do
            {
                try
                {
                    _logger.Info("Reactivating client ...");
                    // Exceptions from ReactivateAsync arrive wrapped in an AggregateException,
                    // which is not a ClientException, so they are retried rather than stopping the
                    // service.
                    var reactivateClientResponse = Task.Run(async () => await _client.ReactivateAsync()).Result;
                    if (reactivateClientResponse.Success)
                    {
                        _windowsRegistry.SetKeyValue("Registered", ClientRegistrationState.Registered);
                        _logger.Info("Client reactivation done");
                        break;
                    }
                    
                    // An invalid key clears ClientId and hands over to a normal registration,
                    // whose result ends the reactivation.
                    if (reactivateClientResponse.Invalid)
                    {
                        _logger.Info("Invalid secret key for reactivation, using normal registration");
                        _windowsRegistry.SetKeyValue("ClientId", string.Empty);
                        _windowsRegistry.SetKeyValue("Registered", ClientRegistrationState.NotRegistered);
                        return RegisterClient();
                    }
                    else
                    {
                        // Thrown directly rather than through Result, so the catch block sees a
                        // real ClientException and stops retrying.
                        throw new ClientException("Can not reactivate client, please verify settings or contact support.");
                    }
                }
                catch (Exception e)
                {
                    if (e is ClientException)
                    {
                        registrationException = e;
                        break;
                    }
                    _logger.Error($"Error while trying to reactivate client, retrying in {_configuration.DelayBetweenApiRequests} seconds", e);
                }
                // The delay is configured in seconds; for example, 30 becomes a 30000 ms sleep.
                // Success and a ClientException both leave the loop before reaching this line.
                Thread.Sleep(_configuration.DelayBetweenApiRequests * 1000);
            } while (true);
            return registrationException;
        }
        
        private Exception RegisterClient()
        {
            Exception registrationException = null;

            do
            {
                try
                {
                    _logger.Info("Auto registering client ...");
                    // Reads MachineId from WindowsAgent, so the property must already be assigned.
                    RegisterClientResponse registerClientResponse = Task.Run(async () => await _client.RegisterAsync(WindowsAgent.MachineId)).Result;
                    if (registerClientResponse.Success)
                    {
                        // Only a GUID ClientId makes IsRegistered true on the next start;
                        // otherwise the next start registers again.
                        _windowsRegistry.SetKeyValue("ClientId", registerClientResponse.ClientId);
                        _windowsRegistry.SetKeyValue("Registered", ClientRegistrationState.Registered);
                        _logger.Info("Client automatic registration done");
                        break;
                    }

                    // The server or ApiAgent error messages are appended. For example, a 404
                    // produces " Trace: Invalid site secret key".
                    var traces = registerClientResponse.Errors.IsNotEmpty() ? $" Trace: {string.Join(", ", registerClientResponse.Errors)}" : string.Empty;

                    // A rejected registration stops the service instead of retrying. Only
                    // non-ClientException errors loop back after the delay.
                    throw new ClientException("Can not register client, please verify settings or contact support." + traces);
                }
                catch (Exception e)
                {
                    if (e is ClientException)
                    {
                        registrationException = e;
                        break;
                    }
                    _logger.Error($"Error while trying to auto register client, retrying in {_configuration.DelayBetweenApiRequests} seconds", e);
                }
                Thread.Sleep(_configuration.DelayBetweenApiRequests * 1000);
            } while (true);
            return registrationException;
        }
    }
}
