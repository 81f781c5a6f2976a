/*
 * Reactivation body: the client ID is sent as id and the network key as secret_key.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class ReactivateClientRequest : IApiRequest
    {
        [JsonProperty("id")]
        public string ClientId { get; set; }

        [JsonProperty("secret_key")]
        public string NetworkKey { get; set; }
    }
}
