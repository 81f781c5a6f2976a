/*
 * Sends one API request as a JSON POST to the configured base URL plus the endpoint path, then
 * deserializes the reply body into the requested type.
 */
using System.Net;
using System.Text;
using System.Threading.Tasks;
using DraraRel.WindowsAgent.Api.Contracts.Requests;
using DraraRel.WindowsAgent.Common.Serialization;
using DraraRel.WindowsAgent.Configurations;

namespace DraraRel.WindowsAgent.Api
{
    public class ApiRequestor : IApiRequestor
    {
        private readonly IConfiguration _configuration;
        private readonly IJsonSerializer _jsonSerializer;

        public ApiRequestor(
            IConfiguration configuration,
            IJsonSerializer jsonSerializer
        )
        {
            _configuration = configuration;
            _jsonSerializer = jsonSerializer;
        }

        public async Task<T> PerformApiRequestAsync<T>(string endpoint, IApiRequest request)
        {
            // This is a process-wide static setting, so every call resets the allowed protocols
            // for all later connections in the AppDomain.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;

            // A new WebClient is created for each request and disposed when the request ends.
            using (WebClient client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Encoding = Encoding.UTF8;

                // UploadStringTaskAsync throws WebException on a non-success status; callers in
                // ApiAgent rely on this to read the error response.
                var response = await client.UploadStringTaskAsync(_configuration.ApiUrl + endpoint, "POST", _jsonSerializer.Serialize(request));
                return _jsonSerializer.Deserialize<T>(response);
            }
        }
    }
}
