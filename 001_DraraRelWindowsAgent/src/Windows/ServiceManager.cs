/*
 * Controls named Windows services: reads status, stops or starts a service and waits for the
 * target state, and changes the start type by finding its Win32_Service row by name.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using DraraRel.WindowsAgent.Common.Utils;
using log4net;

namespace DraraRel.WindowsAgent.Windows
{
    /// <summary>
    /// Starts and stops services through the service control manager; start types go through WMI
    /// Win32_Service.
    /// </summary>
    public class ServiceManager : IServiceManager
    {
        private readonly ILog _logger;
        private readonly IManagementObjectProvider _managementObjectProvider;

        public ServiceManager(ILog logger, IManagementObjectProvider managementObjectProvider)
        {
            _logger = logger;
            _managementObjectProvider = managementObjectProvider;
        }

        public ServiceControllerStatus GetServiceStatus(string serviceName)
        {
            // Each call opens and disposes its own controller, so no state is kept between calls.
            using var service = new ServiceController(serviceName);
            return service.Status;
        }

        /// <summary>
        /// Timeouts are in seconds; a service already stopped is left alone.
        /// </summary>
        public void StopService(string serviceName, int timeout)
        {
            using var service = new ServiceController(serviceName);
            // A stop already pending is not requested again, but the wait below still applies.
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
            {
                _logger.Debug($"Stopping {serviceName} service ...");
                service.Stop();
            }
            // WaitForStatus throws the System.ServiceProcess TimeoutException if the state is not
            // reached in time; it is not caught here.
            service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(timeout));
        }

        public void StartService(string serviceName, int timeout)
        {
            using var service = new ServiceController(serviceName);
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending)
            {
                _logger.Debug($"Starting {serviceName} service ...");
                service.Start();
            }
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(timeout));
        }

        public void SetServiceStartType(string serviceName, string startType)
        {
            // Names are compared ignoring case, and a missing service throws
            // InvalidOperationException instead of returning quietly.
            var service = _managementObjectProvider.GetManagementObjects("Win32_Service")
                .FirstOrDefault(o => string.Equals(o["Name"] as string, serviceName, StringComparison.OrdinalIgnoreCase));
            if (service == null)
            {
                throw new InvalidOperationException($"Service {serviceName} not found");
            }

            // The WMI result is only logged; a non-success result does not throw.
            var result = _managementObjectProvider.SetServiceStartType(service, startType);
            _logger.Debug($"{serviceName} service start type set to {startType} (result {result})");
        }
    }
}
