/*
 * Creates an ILocalDomainsManager for one IP protocol, IPv4 or IPv6.
 */
using DraraRel.WindowsAgent.Networks.Interfaces;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public interface ILocalDomainsManagerFactory
    {
        ILocalDomainsManager Create(InterfaceProtocolType protocol);
    }
}
