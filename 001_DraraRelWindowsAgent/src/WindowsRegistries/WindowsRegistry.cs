/*
 * Registry accessor defaulting to the configured HKLM key; its SetKeyValue logs a failed write's
 * path, value and error, then rethrows.
 */
using DraraRel.WindowsAgent.Common.WindowsRegistries;
using DraraRel.WindowsAgent.Configurations;
using log4net;
using System;
using Unity;

namespace DraraRel.WindowsAgent.WindowsRegistries
{
    public class WindowsRegistry : WindowsRegistryBase
    {
        private readonly ILog _logger;

        public WindowsRegistry([Dependency]ILog logger, IConfiguration configuration)
        {
            _logger = logger;
            DefaultWindowsRegistryKey = configuration.WindowsHKLMRegistryKey;
        }

        /// <summary>
        /// Declared with new, not override, so this logging runs only when called through a
        /// WindowsRegistry reference. Calls through the base type or an interface it implements
        /// reach the base method directly.
        /// </summary>
        public new void SetKeyValue(string keyName, string keyValue)
        {
            try
            {
                base.SetKeyValue(keyName, keyValue);
            }
            catch (Exception error)
            {
                _logger.Debug("Error while writing '" + DefaultWindowsRegistryKey + "\\" + keyName + "' with value " + keyValue);
                _logger.Error(error);
                throw;
            }
        }
    }
}
