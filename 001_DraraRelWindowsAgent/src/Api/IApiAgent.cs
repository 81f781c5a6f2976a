/*
 * Asynchronous calls the agent makes to its API, one per request type, each returning the matching
 * response contract. Boot sync takes both a client ID and a machine ID plus GDPR and legacy VPN
 * flags. Login sync takes the Windows user account.
 */
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Windows;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Api
{
    public interface IApiAgent
    {
        Task<ValidateClientResponse> ValidateClientAsync(string clientId);
        Task<RegisterClientResponse> RegisterClientAsync(string machineId, string networkKey, string tags, string osCaption);
        Task<SyncResponse> SendApiBootSyncAsync(string clientId, string hostName, bool gdpr, bool legacyVpn, string machineId, string osCaption);
        Task<SyncResponse> SendApiLoginSyncAsync(string clientId, Win32UserAccount userInfo);
        Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync(string clientId);
        Task<ReactivateClientResponse> ReactivateClientAsync(string networkKey, string clientId);
    }
}
