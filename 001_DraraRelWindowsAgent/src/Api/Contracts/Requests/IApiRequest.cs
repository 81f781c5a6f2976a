namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    /// <summary>
    /// Marks a body the API requestor may send.
    /// </summary>
    public interface IApiRequest
    {
    }
}
