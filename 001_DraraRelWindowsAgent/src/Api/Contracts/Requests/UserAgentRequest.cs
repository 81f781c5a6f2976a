/*
 * Describes the agent to the API, mapping each property to a snake_case JSON key.
 * ApiRequestBuilder fills it for registration and boot sync, and the two fill different subsets of
 * the fields.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class UserAgentRequest : IApiRequest
    {
        [JsonProperty("agent_type")]
        public string AgentType { get; set; }

        [JsonProperty("agent_version")]
        public string AgentVersion { get; set; }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        [JsonProperty("hostname")]
        public string Hostname { get; set; }

        [JsonProperty("os_version")]
        public string OsVersion { get; set; }

        [JsonProperty("os_name")]
        public string OsName { get; set; }

        [JsonProperty("white_label")]
        public bool WhiteLabel { get; set; }

        [JsonProperty("architecture")]
        public string Architecture { get; set; }

        [JsonProperty("tags")]
        public string Tags { get; set; }

        /// <summary>
        /// Only the boot sync builder sets this flag, so a registration request always sends false
        /// here.
        /// </summary>
        [JsonProperty("reporting_is_legacy_vpn_compatability")]
        public bool LegacyVpn { get; set; }
    }
}
