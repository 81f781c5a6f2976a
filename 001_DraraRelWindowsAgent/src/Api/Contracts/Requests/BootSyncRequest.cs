/*
 * Wraps the agent description for a boot sync under the JSON key user_agent.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class BootSyncRequest: IApiRequest
    {
        [JsonProperty("user_agent")]
        public UserAgentRequest UserAgent { get; set; }
    }
}
