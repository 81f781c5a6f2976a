/*
 * Registration body: the network key is sent as secret_key, beside the agent description under
 * user_agent.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class RegisterClientRequest: IApiRequest
    {
        [JsonProperty("secret_key")]
        public string NetworkKey { get; set; }
        [JsonProperty("user_agent")]
        public UserAgentRequest UserAgent { get; set; }
    }
}
