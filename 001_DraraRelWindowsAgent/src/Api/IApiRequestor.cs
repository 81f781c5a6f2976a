/*
 * Sends a request object to a named endpoint and returns the reply as T.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Api
{
    public interface IApiRequestor
    {
        Task<T> PerformApiRequestAsync<T>(string endpoint, IApiRequest request);
    }
}
