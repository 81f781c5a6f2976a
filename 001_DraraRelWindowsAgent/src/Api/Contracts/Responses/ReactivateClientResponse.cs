/*
 * Reactivation reply that adds an invalid flag to the common fields; a JSON null leaves the flag
 * false.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class ReactivateClientResponse : ApiResponse
    {
        [JsonProperty("invalid", NullValueHandling = NullValueHandling.Ignore)]
        public bool Invalid { get; set; }
    }
}
