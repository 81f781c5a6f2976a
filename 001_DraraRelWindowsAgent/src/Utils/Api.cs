/*
 * Static client for the cloud service's JSON API. Each call builds an anonymous payload, POSTs it
 * through GetApiResponseAsync to Config.ApiUrl plus an endpoint path, and passes the decoded
 * dictionary to a response type's ProcessApiResponse. Validation, registration and reactivation
 * turn selected HTTP error codes into a null or error-filled result and rethrow every other
 * failure. The sync and update-check calls swallow all exceptions, so a failure reaches
 * ProcessApiResponse as a null dictionary. One JavaScriptSerializer, created in the static
 * constructor, is shared by every call.
 */
using System;
using System.IO;
using System.Net;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using System.Web.Script.Serialization;
using DraraRel.WindowsAgent.Api;

namespace DraraRel.WindowsAgent.Utils
{
    internal static class Api
    {
        // Private fields
        private static readonly ILog Logger;

        /// <summary>
        /// This instance serializes every request payload and parses every reply, including
        /// registration error bodies.
        /// </summary>
        private static readonly JavaScriptSerializer JsonHandler;

        // Constructor
        static Api()
        {
            JsonHandler = new JavaScriptSerializer();

            // Initialize logger
            try
            {
                Logger = LogManager.GetLogger(typeof(Api));
            }
            catch (Exception) { throw new Exception("Cannot initialize logger"); }
        }

        public static async Task<IsValidClientResponse> IsValidClientAsync(string clientId)
        {
            // Build payload and make POST request
            Dictionary<string, object> response = null;

            try
            {
                response = await GetApiResponseAsync("/v1/user_agents/validate", new { client_id = clientId });
            }
            catch (WebException ex)
            {
                // Only expected HTTP errors are handled, anything else is rethrown
                if (ex.Status != WebExceptionStatus.ProtocolError || ex.Response == null)
                {
                    throw;
                }

                // Only status 400 is tolerated, leaving response null for ProcessApiResponse to
                // handle. Any other status, and any non-protocol failure such as a timeout, is
                // rethrown.
                var errorCodes = new HashSet<int>(new[] { 400 });
                var httpCode = (int)((HttpWebResponse)ex.Response).StatusCode;

                if (!errorCodes.Contains(httpCode))
                {
                    // Unexpected error
                    throw;
                }
                ex.Response.Close();
            }

            // Process command
            IsValidClientResponse ret = new IsValidClientResponse();
            // The response may be null here after a tolerated 400.
            ret.ProcessApiResponse(response);

            // Return API response
            return ret;
        }

        public static async Task<RegisterClientResponse> RegisterClientAsync(string networkKey, string hostName, string tags)
        {
            // Default API response
            RegisterClientResponse ret = new RegisterClientResponse() { Success = false };

            // Get OS caption
            string osCaption = Wmi.GetOsCaption();

            // Build payload and make POST request
            Dictionary<string, object> response = null;

            try
            {
                // Empty os and tags are sent as JSON null, and tags are trimmed first. The
                // auto_update_pgp_verification flag is true only when Config.ServiceName does not
                // contain the fixed substring tested, and architecture follows the operating
                // system's bitness, not the process's.
                response = await GetApiResponseAsync("/v1/user_agents/register", new
                {
                    network_key = networkKey,
                    client_info = new
                    {
                        type = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                        version = Assembly.GetAssembly(typeof(Api)).GetName().Version.ToString(),
                        machine_guid = Wmi.GenerateGuid(),
                        platform_info = Environment.OSVersion.ToString(),
                        os = (string.IsNullOrEmpty(osCaption) ? null : osCaption),
                        auto_update_pgp_verification = !Config.ServiceName.Contains("DraraRel"),
                        architecture = (Environment.Is64BitOperatingSystem ? "x86_64" : "x86"),
                        install_tags = (string.IsNullOrEmpty(tags) ? null : tags.Trim())
                    }
                });
            }
            catch (WebException ex)
            {
                // Only expected HTTP errors are handled, anything else is rethrown
                if (ex.Status != WebExceptionStatus.ProtocolError || ex.Response == null)
                {
                    throw;
                }

                // Codes 400 and 404 return at once with one error message each. Code 422 instead
                // reads the error body as JSON and falls through to ProcessApiResponse, and any
                // other status is rethrown.
                var errorCodes = new HashSet<int>(new[] { 400, 404, 422 });
                var response2 = (HttpWebResponse)ex.Response;
                var httpCode = (int)response2.StatusCode;

                if (!errorCodes.Contains(httpCode))
                {
                    // Unexpected error
                    throw;
                }

                switch (httpCode)
                {
                    // Bad request, missing data on registration
                    case 400:
                        ret.Errors = new List<string>(new[] { "Missing data in registration request" });
                        response2.Close();
                        return ret;

                    // Invalid network key
                    case 404:
                        ret.Errors = new List<string>(new[] { "Invalid site secret key" });
                        response2.Close();
                        return ret;

                    // API returns validation errors
                    case 422:
                        // If the body cannot be read or parsed, response stays null and
                        // ProcessApiResponse receives null.
                        try
                        {
                            string content = string.Empty;

                            using (Stream stream = response2.GetResponseStream())
                            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
                            {
                                content = sr.ReadToEnd();
                            }

                            response = JsonHandler.Deserialize<Dictionary<string, object>>(content);
                        }
                        catch (Exception) { }
                        break;
                }
            }

            // Process command
            ret.ProcessApiResponse(response);

            // Return API response
            return ret;
        }

        public static async Task<SyncResponse> SendApiBootSyncAsync(string clientId, string hostName, bool gdpr, bool reporting_is_legacy_vpn_compatability)
        {
            // Every exception in this method is swallowed, so the result depends entirely on what
            // ProcessApiResponse makes of the reply or of null.
            Logger.Info("Sending boot sync data to API ...");

            // Build payload and make POST request
            Dictionary<string, object> response = null;
            var osCaption = Wmi.GetOsCaption();

            try
            {
                // Only send hostname and os if customer did not send request GDPR
                var gdprHost = (gdpr ? null : (!string.IsNullOrEmpty(hostName) ? hostName : Environment.MachineName));

                // gdprHost is null when GDPR is set, and otherwise the given hostname, or
                // Environment.MachineName if that is empty. For example, gdpr false with an empty
                // hostName sends the machine name.
                response = await GetApiResponseAsync($"/v1/user_agents/{clientId}/sync", new
                {
                    sync = new
                    {
                        type = Convert.ToString(ClientType.Windows).ToLowerInvariant(),
                        version = Assembly.GetAssembly(typeof(Api)).GetName().Version.ToString(),
                        machine_guid = Wmi.GenerateGuid(),

                        // Only send hostname and os if customer did not send request GDPR
                        hostname = gdprHost,
                        platform_info = Environment.OSVersion.ToString(),
                        os = (gdpr || string.IsNullOrEmpty(osCaption) ? null : osCaption),

                        auto_update_pgp_verification = !Config.ServiceName.Contains("DraraRel"),
                        architecture = (Environment.Is64BitOperatingSystem ? "x86_64" : "x86"),
                        reporting_is_legacy_vpn_compatability = reporting_is_legacy_vpn_compatability
                    }
                });
            }
            catch (Exception) { }

            // This line runs after success and failure alike, because the catch above swallows
            // every exception.
            Logger.Info("Boot sync data sent");

            // Process command
            SyncResponse ret = new SyncResponse();
            ret.ProcessApiResponse(response);

            // Return API response
            return ret;
        }

        public static async Task<SyncResponse> SendApiLoginSyncAsync(string clientId, int? pid)
        {
            // The result is created up front so that the early return when no user is found yields
            // an unprocessed SyncResponse.
            SyncResponse ret = new SyncResponse();

            Logger.Info("Sending login sync data to API ...");

            // Build payload and make POST request
            Dictionary<string, object> response = null;

            try
            {
                // Query SID for given process pid
                var userInfo = Wmi.GetUserInfo(pid, null, null);
                // The user lookup is done by pid alone, with the other two arguments null. A null
                // result skips the request entirely.
                if (userInfo == null)
                {
                    Logger.Info("Unable to send sync data");
                    return ret;
                }

                // Uses the same sync endpoint as the boot sync but sends only the user's SID and
                // names.
                response = await GetApiResponseAsync($"/v1/user_agents/{clientId}/sync", new
                {
                    sync = new
                    {
                        sid = userInfo.SID,
                        username = userInfo.Caption,
                        windows_username = userInfo.Name
                    }
                });
            }
            catch (Exception) { }

            Logger.Info("Login sync data sent");

            // Process command
            ret.ProcessApiResponse(response);

            // Return API response
            return ret;
        }

        public static async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync(string clientId, string releaseChannel)
        {
            // Default API response
            AutoUpdateCheckResponse ret = new AutoUpdateCheckResponse();

            Logger.Info("Querying auto update info ...");

            // Request auto update info and make POST request
            Dictionary<string, object> response = null;

            try
            {
                // Use release channel field if not empty
                var param = !string.IsNullOrEmpty(releaseChannel) ? releaseChannel : null;

                // An empty release channel is sent as JSON null rather than as an empty string.
                response = await GetApiResponseAsync($"/v1/user_agents/{clientId}/auto_update_check", new { release_channel = param });
            }
            catch (Exception) { }

            // Process command
            ret.ProcessApiResponse(response);

            // The logged values come from the processed response, so after a swallowed failure
            // they show whatever defaults AutoUpdateCheckResponse holds.
            Logger.Info($"Auto update info obtained, update required: {ret.IsUpdateRequired}, url: {(string.IsNullOrEmpty(ret.Url) ? string.Empty : ret.Url)}");

            // Return API response
            return ret;
        }

        public static async Task<ReactivateClientResponse> ReactivateClientAsync(string networkKey, string clientId)
        {
            // Build payload and make POST request
            Dictionary<string, object> response = null;

            try
            {
                response = await GetApiResponseAsync("/v1/user_agents/reactivate", new
                {
                    client_id = clientId,
                    network_key = networkKey
                });
            }
            catch (WebException ex)
            {
                // Only expected HTTP errors are handled, anything else is rethrown
                if (ex.Status != WebExceptionStatus.ProtocolError || ex.Response == null)
                {
                    throw;
                }

                // As with validation, only status 400 leaves response null for ProcessApiResponse,
                // and other failures are rethrown.
                var errorCodes = new HashSet<int>(new[] { 400 });
                var httpCode = (int)((HttpWebResponse)ex.Response).StatusCode;

                if (!errorCodes.Contains(httpCode))
                {
                    // Unexpected error
                    throw;
                }
                ex.Response.Close();
            }

            // Process command
            ReactivateClientResponse ret = new ReactivateClientResponse() { Success = false, Invalid = false };
            // Success and Invalid start false before the reply, or null after a tolerated 400, is
            // applied.
            ret.ProcessApiResponse(response);

            // Return API response
            return ret;
        }

        /// <summary>
        /// Every API call passes through here. WebClient raises a WebException for non-success HTTP
        /// statuses, and callers inspect that exception to pick out tolerated codes.
        /// </summary>
        public static async Task<Dictionary<string, object>> GetApiResponseAsync(string endpoint, object payload)
        {
            // ServicePointManager.SecurityProtocol is process-wide, so each call resets the
            // allowed protocols for all later HTTPS connections in the process, including the
            // update downloads.
            Dictionary<string, object> ret = null;

            // Enable TLS 1.1 and 1.2 (default is 1.0)
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Build payload and make POST request
            using (var client = new WebClient() { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";

                // The endpoint is appended directly to Config.ApiUrl, and the reply body is parsed
                // into a string-keyed dictionary.
                string response = await client.UploadStringTaskAsync(new Uri(Config.ApiUrl + endpoint), "POST", JsonHandler.Serialize(payload));
                ret = JsonHandler.Deserialize<Dictionary<string, object>>(response);
            }

            return ret;
        }
    }
}
