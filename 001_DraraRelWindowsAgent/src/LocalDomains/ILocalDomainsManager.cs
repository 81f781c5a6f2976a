/*
 * Exposes one global LocalDomain and others keyed by string. It accepts route interfaces through
 * AddInterface and answers per-domain questions with a bool or a client wrapper.
 */
using DraraRel.WindowsAgent.Routes;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.LocalDomains
{
    public interface ILocalDomainsManager
    {
        LocalDomain GlobalDomains { get; }

        IDictionary<string, LocalDomain> OtherDomains { get; }

        void AddInterface(DefaultRouteInterfaceInfo interfaceInfo);

        bool IsLocalDomain(string domain);

        LocalDomainsDnsClientWrapper GetLocalDomainClients(string domain);
    }
}
