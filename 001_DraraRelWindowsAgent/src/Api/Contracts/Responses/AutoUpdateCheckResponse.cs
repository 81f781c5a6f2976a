/*
 * Reply to the update check: an update flag and the download URL. A null update value reads as
 * false. Unlike the other responses, this type does not extend ApiResponse.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class AutoUpdateCheckResponse
    {
        [JsonProperty("update", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsUpdateRequired { get; set; }

        [JsonProperty("url")]
        public string Url { get; set; }
    }
}
