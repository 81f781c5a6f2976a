/*
 * Validation reply that adds a validity flag, a status string and two diagnostics switches to the
 * common fields. The three bools ignore JSON null, so a null or missing value reads as false.
 * Status is kept as a raw string.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Responses
{
    public class ValidateClientResponse : ApiResponse
    {
        [JsonProperty("valid", NullValueHandling = NullValueHandling.Ignore)]
        public bool IsValid { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("diagnostics_sharing_enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool DiagnosticsSharingEnabled { get; set; }

        [JsonProperty("remote_diagnostics_enabled", NullValueHandling = NullValueHandling.Ignore)]
        public bool RemoteDiagnosticsEnabled { get; set; }
    }
}
