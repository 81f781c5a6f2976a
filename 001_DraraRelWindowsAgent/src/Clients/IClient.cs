/*
 * Client-side view of the agent's API identity: state flags and the client ID, plus async steps to
 * validate, register, reactivate, sync, and fetch updates and diagnostics. The sync methods return
 * nullable values rather than the raw response. The download methods take their source and return
 * a string result.
 */
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Common.Windows;
using System.Threading.Tasks;

namespace DraraRel.WindowsAgent.Clients
{
    public interface IClient
    {
        bool IsValidSetup { get; }
        bool IsRegistered { get; }
        bool IsReactivationNeeded { get; }
        bool IsClientValid { get; }
        string ClientId { get; }

        Task<ValidateClientResponse> ValidateRegistrationAsync();
        Task<RegisterClientResponse> RegisterAsync(string machineId);
        Task<ReactivateClientResponse> ReactivateAsync();
        Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync();
        Task<string> DownloadAndVerifyUpdateFileAsync(AutoUpdateCheckResponse updateInfo);
        Task<bool?> SendApiBootSync(bool gdpr, string machineId);
        Task<int?> SendApiLoginSync(Win32UserAccount userInfo);
        Task<string> DownloadAndVerifyDiagnosticsFileAsync(string url, string fileName);
    }
}
