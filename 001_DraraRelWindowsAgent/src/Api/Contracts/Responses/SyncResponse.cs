/*
 * Reply type shared by boot sync and login sync; it adds nothing to the common ApiResponse fields.
 */
namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class SyncResponse:ApiResponse
    {
    }
}
