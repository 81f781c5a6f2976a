/*
 * Empty request type for the update check; it carries no fields and only marks the call as an
 * IApiRequest.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class AutoUpdateCheckRequest : IApiRequest
    {
    }
}
