/*
 * Asynchronously reports whether the network is available, as a bool.
 */
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Utils
{
    public interface INetworkAvailabilityChecker
    {
        Task<bool> Available();
    }
}
