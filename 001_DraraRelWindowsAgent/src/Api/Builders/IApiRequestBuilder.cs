/*
 * Contract for building each API request body from plain strings and flags. ApiRequestBuilder
 * implements it using configuration and environment data, so callers never fill the request types'
 * fields directly.
 */
using DraraRel.WindowsAgent.Api.Contracts.Requests;

namespace DraraRel.WindowsAgent.Api.Builders
{
    public interface IApiRequestBuilder
    {
        ValidateClientRequest BuildValidateClientRequest(string clientId);
        RegisterClientRequest BuildRegisterClientRequest(string machineId, string networkKey, string tags, string osCaption);
        BootSyncRequest BuildBootSyncRequest(string machineId, string hostname, bool gdpr, bool legacyVpn, string osCaption);
        LoginSyncRequest BuildLoginSyncRequest(string uuid, string login, string name);
        AutoUpdateCheckRequest BuildAutoUpdateCheckRequest();
        ReactivateClientRequest BuildReactivateClientRequest(string clientId, string networkKey);
    }
}
