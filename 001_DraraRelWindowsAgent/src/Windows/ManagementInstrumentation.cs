/*
 * Reads the operating system caption from WMI's Win32_OperatingSystem, turning a missing or
 * failing query into null.
 */
using System;
using DraraRel.WindowsAgent.Common.Utils;
using log4net;

namespace DraraRel.WindowsAgent.Windows
{
    public class ManagementInstrumentation : IManagementInstrumentation
    {
        private readonly ILog _logger;
        private readonly IManagementObjectProvider _managementObjectProvider;

        public ManagementInstrumentation(ILog logger, IManagementObjectProvider managementObjectProvider)
        {
            _logger = logger;
            _managementObjectProvider = managementObjectProvider;
        }

        /// <summary>
        /// Returns null when WMI has no caption or fails.
        /// </summary>
        public string GetOsCaption()
        {
            try
            {
                // The as cast also gives null when the Caption value is not a string.
                return _managementObjectProvider.FindManagementObject("SELECT Caption FROM Win32_OperatingSystem")?["Caption"] as string;
            }
            catch (Exception ex)
            {
                _logger.Debug("Failed to get OS caption", ex);
            }

            return null;
        }
    }
}
