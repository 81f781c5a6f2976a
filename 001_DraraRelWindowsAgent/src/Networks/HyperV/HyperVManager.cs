/*
 * Controls two Windows services named in configuration, the shared access service and the host
 * network service, through the service manager. IsServiceActive reports only on the shared access
 * service, while StartService and StopService act on both in mirrored order. Every failure is
 * caught and logged at debug level, so callers get neither an exception nor a success flag.
 */
using System;
using System.ServiceProcess;
using DraraRel.WindowsAgent.Configurations;
using DraraRel.WindowsAgent.Windows;
using log4net;

namespace DraraRel.WindowsAgent.Networks.HyperV
{
    public class HyperVManager : IHyperVManager
    {
        private readonly ILog _logger;
        private readonly IConfiguration _configuration;
        private readonly IServiceManager _serviceManager;

        public HyperVManager(ILog logger, IConfiguration configuration, IServiceManager serviceManager)
        {
            _logger = logger;
            _configuration = configuration;
            _serviceManager = serviceManager;
        }

        public bool IsServiceActive
        {
            get
            {
                try
                {
                    var state = _serviceManager.GetServiceStatus(_configuration.SharedAccessServiceName);
                    _logger.Debug($"{_configuration.SharedAccessServiceName} service state: {state}");
                    // Any state other than Stopped or StopPending counts as active, so Running,
                    // Paused and the other pending states return true.
                    return state != ServiceControllerStatus.Stopped && state != ServiceControllerStatus.StopPending;
                }
                catch (Exception ex)
                {
                    // A failed status query is treated as inactive and falls through to return
                    // false.
                    _logger.Debug($@"Failed to get {_configuration.SharedAccessServiceName} service state", ex);
                }

                return false;
            }
        }

        public void StartService()
        {
            try
            {
                _logger.Debug("Trying to start services ...");
                _serviceManager.StartService(_configuration.SharedAccessServiceName, _configuration.ServiceWaitForStatusTimeout);
                // The start type is set to Automatic before the start because Windows will not
                // start a service whose start type is Disabled, which is how StopService leaves
                // it. An exception in any step skips the remaining steps.
                _serviceManager.SetServiceStartType(_configuration.HostNetworkServiceName, ServiceStartType.Automatic);
                _serviceManager.StartService(_configuration.HostNetworkServiceName, _configuration.ServiceWaitForStatusTimeout);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to start services", ex);
            }
        }

        public void StopService()
        {
            try
            {
                _logger.Debug("Trying to stop services ...");
                // The host network service is disabled and stopped before the shared access
                // service, the reverse of StartService.
                _serviceManager.SetServiceStartType(_configuration.HostNetworkServiceName, ServiceStartType.Disabled);
                _serviceManager.StopService(_configuration.HostNetworkServiceName, _configuration.ServiceWaitForStatusTimeout);
                _serviceManager.StopService(_configuration.SharedAccessServiceName, _configuration.ServiceWaitForStatusTimeout);
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to stop services", ex);
            }
        }
    }
}
