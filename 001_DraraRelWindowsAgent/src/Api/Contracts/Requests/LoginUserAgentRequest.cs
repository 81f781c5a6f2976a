/*
 * Carries the current user's UUID, login and name as the user_agent body of a login sync. Each
 * property is mapped to a snake_case JSON key.
 */
using Newtonsoft.Json;

namespace DraraRel.WindowsAgent.Api.Contracts.Requests
{
    public class LoginUserAgentRequest: IApiRequest
    {
        [JsonProperty("current_user_uuid")]
        public string CurrentUserUuid { get; set; }

        [JsonProperty("current_user_login")]
        public string CurrentUserLogin { get; set; }

        [JsonProperty("current_user_name")]
        public string CurrentUserName { get; set; }
    }
}
