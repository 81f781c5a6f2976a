/*
 * Wraps each agent call to the remote API: the request builder makes the request body, the
 * requestor posts it to a path under /v1/user_agents, and the result comes back as a typed
 * response. Failures are logged and turned into an empty response object rather than thrown, so
 * callers always get a non-null object when a method returns. Validate, register and reactivate
 * catch only WebException, so other errors reach the caller. The sync and auto-update calls catch
 * every exception. Only validation reports to the fail-open manager, which counts failed API
 * requests and resets on a valid answer.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using log4net;
using DraraRel.WindowsAgent.Api.Builders;
using DraraRel.WindowsAgent.Api.Contracts.Responses;
using DraraRel.WindowsAgent.Api.ErrorHandlers;
using DraraRel.WindowsAgent.Clients;
using DraraRel.WindowsAgent.Common.Extensions;
using DraraRel.WindowsAgent.Common.Windows;

namespace DraraRel.WindowsAgent.Api
{
    public class ApiAgent : IApiAgent
    {
        private readonly ILog _logger;
       
        private readonly IApiRequestBuilder _apiRequestBuilder;
        /// <summary>
        /// Receives a WebException together with the status codes the calling method expects for
        /// that request.
        /// </summary>
        private readonly IApiErrorHandler _apiErrorHandler;
        private readonly IApiRequestor _apiRequestor;
        /// <summary>
        /// Counts failed API requests; only ValidateClientAsync updates it.
        /// </summary>
        private readonly IFailOpenManager _failOpenManager;

        public ApiAgent(ILog logger,
                        IApiRequestBuilder apiRequestBuilder,
                        IApiErrorHandler apiErrorHandler,
                        IApiRequestor apiRequestor,
                        IFailOpenManager failOpenManager
        )
        {
            _logger = logger;
            _apiRequestBuilder = apiRequestBuilder;
            _apiErrorHandler = apiErrorHandler;
            _apiRequestor = apiRequestor;
            _failOpenManager = failOpenManager;
        }

        public async Task<ValidateClientResponse> ValidateClientAsync(string clientId)
        {
            ValidateClientResponse response = null;
            try
            {
                _logger.Info("Sending validate client data to API ...");
                var request = _apiRequestBuilder.BuildValidateClientRequest(clientId);
                // The requestor throws WebException for a non-success HTTP status, which sends
                // control to the catch block below.
                response = await _apiRequestor.PerformApiRequestAsync<ValidateClientResponse>("/v1/user_agents/validate", request);
                _logger.Info("Validate client data sent");

                // Comparing with true also covers a null response, so an empty reply counts as a
                // failure just like IsValid being false.
                if (response?.IsValid == true)
                {
                    _failOpenManager.ResetApiFailures();
                }
                else
                {
                    _failOpenManager.ApiRequestFailed();
                }
            }
            catch (WebException e)
            {
                _logger.Debug("Sending validate client data", e);
                _failOpenManager.ApiRequestFailed();
                _apiErrorHandler.HandleWebException(e, HttpStatusCode.BadRequest);
                // Closes the error response so its underlying connection is released.
                e.Response.Close();
            }

            // On any caught failure the caller gets a default-constructed response rather than
            // null.
            return response ?? new ValidateClientResponse();
        }

        public async Task<RegisterClientResponse> RegisterClientAsync(string machineId, string networkKey, string tags, string osCaption)
        {
            RegisterClientResponse response = null;
            try
            {
                _logger.Info("Sending register client data to API ...");
                var request = _apiRequestBuilder.BuildRegisterClientRequest(machineId, networkKey, tags, osCaption);
                response = await _apiRequestor.PerformApiRequestAsync<RegisterClientResponse>("/v1/user_agents/register", request);
                _logger.Info("Register client data sent");
            }
            catch (WebException e)
            {
                _logger.Debug("Sending register client data", e);
                // Registration expects three error statuses: 400, 404 and 422.
                _apiErrorHandler.HandleWebException(e, HttpStatusCode.BadRequest, HttpStatusCode.NotFound, (HttpStatusCode)422);

                // A WebException can carry no response, for example when no connection was made;
                // execution then falls through to the empty response.
                if (null != e.Response)
                {
                    // The using statement disposes the error response on every branch, including
                    // the early returns below.
                    using (e.Response)
                    switch (((HttpWebResponse)e.Response).StatusCode)
                    {
                        // 400 and 404 map to fixed error messages, which the registrator later
                        // joins into its failure trace.
                        case HttpStatusCode.BadRequest:
                            return new RegisterClientResponse() { Errors = new[] { "Missing data in registration request" } };
                        case HttpStatusCode.NotFound:
                            return new RegisterClientResponse() { Errors = new[] { "Invalid site secret key" } };
                        // A 422 reply is parsed from the error body through the error handler. Any
                        // other status leaves response null, so the method returns an empty
                        // RegisterClientResponse.
                        case (HttpStatusCode)422:
                            response = _apiErrorHandler.ExtractResponse<RegisterClientResponse>(e);
                            break;
                    }
                }
            }

            return response ?? new RegisterClientResponse();
        }

        public async Task<SyncResponse> SendApiBootSyncAsync(string clientId, string hostname, bool gdpr, bool legacyVpn, string machineId, string osCaption)
        {
            SyncResponse response = null;

            try
            {
                _logger.Info("Sending boot sync data to API ...");
                var request = _apiRequestBuilder.BuildBootSyncRequest(machineId, hostname, gdpr, legacyVpn, osCaption);
                // The client id becomes part of the path, so boot and login syncs both post to the
                // same per-client endpoint.
                response = await _apiRequestor.PerformApiRequestAsync<SyncResponse>("/v1/user_agents/" + clientId + "/sync", request);
                _logger.Info("Boot sync data sent");
            }
            catch (Exception e)
            {
                _logger.Debug("Sending boot sync data", e);
            }

            return response ?? new SyncResponse();
        }

        public async Task<SyncResponse> SendApiLoginSyncAsync(string clientId, Win32UserAccount userInfo)
        {
            SyncResponse response = null;

            try
            {
                _logger.Info("Sending login sync data to API ...");
                // A null userInfo throws here inside the try, so it also ends as an empty
                // SyncResponse.
                var request = _apiRequestBuilder.BuildLoginSyncRequest(userInfo.SID, userInfo.Caption, userInfo.Name);
                response = await _apiRequestor.PerformApiRequestAsync<SyncResponse>("/v1/user_agents/" + clientId + "/sync", request);
                _logger.Info("Login sync data sent");
            }
            catch (Exception e)
            {
                _logger.Debug("Sending login sync data", e);
            }

            return response ?? new SyncResponse();
        }

        public async Task<AutoUpdateCheckResponse> GetAutoUpdateCheckAsync(string clientId)
        {
            AutoUpdateCheckResponse response = null;

            try
            {
                _logger.Info("Querying auto update info ...");
                var request = _apiRequestBuilder.BuildAutoUpdateCheckRequest();
                // The fallback guarantees a non-null object for the log line that follows.
                response = await _apiRequestor.PerformApiRequestAsync<AutoUpdateCheckResponse>("/v1/user_agents/" + clientId + "/auto_update_check", request) ?? new AutoUpdateCheckResponse();
                _logger.Info($"Auto update info obtained, update required: {response.IsUpdateRequired}, url: {(response.Url.IsNotEmpty() ? response.Url : string.Empty)}");
            }
            catch (Exception e)
            {
                _logger.Debug("Querying auto update info", e);
            }

            return response ?? new AutoUpdateCheckResponse();
        }

        public async Task<ReactivateClientResponse> ReactivateClientAsync(string networkKey, string clientId)
        {
            ReactivateClientResponse response = null;
            try
            {
                _logger.Info("Sending reactivate client data to API ...");
                var request = _apiRequestBuilder.BuildReactivateClientRequest(clientId, networkKey);
                response = await _apiRequestor.PerformApiRequestAsync<ReactivateClientResponse>("/v1/user_agents/reactivate", request);
                _logger.Info("Reactivate client data sent");
            }
            catch (WebException e)
            {
                _logger.Debug("Sending reactivate client data", e);
                // Reactivation expects only 400 as an error status; other statuses are still
                // logged and passed to the handler.
                _apiErrorHandler.HandleWebException(e, HttpStatusCode.BadRequest);
                e.Response.Close();
            }

            return response ?? new ReactivateClientResponse();
        }
    }
}
