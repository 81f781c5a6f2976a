/*
 * Registration reply that adds the client ID, returned under the key id.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class RegisterClientResponse : ApiResponse
    {
        [JsonProperty("id")]
        public string ClientId { get; set; }
    }
}
