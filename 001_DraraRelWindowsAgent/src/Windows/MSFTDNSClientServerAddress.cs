using System.Management;
using DraraRel.WindowsAgent.Common.Extensions;

namespace DraraRel.WindowsAgent.Windows
{
    /// <summary>
    /// A row of the WMI MSFT_DNSClientServerAddress class; properties are filled by name.
    /// </summary>
    public class MSFTDNSClientServerAddress
    {
        public MSFTDNSClientServerAddress(ManagementBaseObject mo)
        {
            this.SetPropertyValues(mo);
        }

        public uint InterfaceIndex { get; set; }

        public ushort AddressFamily { get; set; }

        public string[] ServerAddresses { get; set; }
    }
}
