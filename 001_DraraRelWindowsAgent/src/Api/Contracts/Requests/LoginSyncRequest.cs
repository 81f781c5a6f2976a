/*
 * Wraps the current user's identity for a login sync under the JSON key user_agent.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class LoginSyncRequest: IApiRequest
    {
        [JsonProperty("user_agent")]
        public LoginUserAgentRequest UserAgent { get; set; }
    }
}
