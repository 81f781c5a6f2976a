using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DraraRel.WindowsAgent.Common.Utils;

namespace DraraRel.WindowsAgent.Windows
{
    /// <summary>
    /// The machine id: the upper-case hex SHA-1 of the first processor's manufacturer, unique id and
    /// processor id followed by the base board's manufacturer and serial number.
    /// </summary>
    public class UniqueMachineIdentifier : IUniqueMachineIdentifier
    {
        private readonly IManagementObjectProvider _managementObjectProvider;

        public UniqueMachineIdentifier(IManagementObjectProvider managementObjectProvider)
        {
            _managementObjectProvider = managementObjectProvider;
        }

        public string Generate()
        {
            var processor = _managementObjectProvider.FindManagementObject("SELECT Manufacturer, UniqueId, ProcessorId FROM Win32_Processor");
            var board = _managementObjectProvider.FindManagementObject("SELECT Manufacturer, SerialNumber FROM Win32_BaseBoard");
            var value = (processor?["Manufacturer"] as string) + (processor?["UniqueId"] as string) + (processor?["ProcessorId"] as string) +
                        (board?["Manufacturer"] as string) + (board?["SerialNumber"] as string);

            using var sha1 = SHA1.Create();
            return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(value)).Select(o => o.ToString("X2")));
        }
    }
}
