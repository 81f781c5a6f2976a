using System.Collections.Generic;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Common.Responses;
using DraraRel.WindowsAgent.Common.TrayIcons;

namespace DraraRel.WindowsAgent.TrayIcon.Dns
{
    /// <summary>
    /// Asks the agent's proxy for its status and local domains; never throws, a failure comes back
    /// as an error code.
    /// </summary>
    public interface IDnsServerResolver
    {
        Task<ErrorableResult<TrayIconStatus>> RetrieveStatusAsync();

        Task<ErrorableResult<IEnumerable<string>>> ResolveLocalDomainsAsync();
    }
}
