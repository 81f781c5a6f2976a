using System.Management;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Windows
{
    /// <summary>
    /// A row of the WMI Win32_IP4RouteTable class; properties are filled by name.
    /// </summary>
    public class Win32IP4RouteTable
    {
        public Win32IP4RouteTable(ManagementBaseObject mo)
        {
            this.SetPropertyValues(mo);
        }

        public int InterfaceIndex { get; set; }

        public string Destination { get; set; }
    }
}
