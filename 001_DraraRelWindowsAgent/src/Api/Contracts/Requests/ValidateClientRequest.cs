/*
 * Validation body carrying just the client ID, serialized under the key id.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class ValidateClientRequest : IApiRequest
    {

        [JsonProperty("id")]
        public string ClientId { get; set; }
    }
}
