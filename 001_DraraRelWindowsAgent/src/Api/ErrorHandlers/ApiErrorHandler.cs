/*
 * Lets API callers treat chosen HTTP error statuses as answers rather than failures.
 * HandleWebException rethrows unless the exception is a protocol error that carries a response
 * whose status is in the allowed list. After it returns, ExtractResponse reads that response body
 * as UTF-8 JSON into the requested type. The serializer and logger are injected and shared by both
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Net;
using System.IO;
using System.Text;
using DraraRel.WindowsAgent.Common.Serialization;

namespace DraraRel.WindowsAgent.Api.ErrorHandlers
{
    public class ApiErrorHandler : IApiErrorHandler
    {
        private readonly ILog _logger;
        private readonly IJsonSerializer _jsonSerializer;

        public ApiErrorHandler(ILog logger, IJsonSerializer jsonSerializer)
        {
            _logger = logger;
            _jsonSerializer = jsonSerializer;
        }

        /// <summary>
        /// Any one failed check rethrows: a non-protocol status such as a timeout, a null Response,
        /// or a status not in the list. For example, a 404 with handleableErrors [404] returns
        /// silently, while an empty list always rethrows.
        /// </summary>
        public void HandleWebException(WebException exception, params HttpStatusCode[] handleableErrors)
        {
            if (exception.Status != WebExceptionStatus.ProtocolError || exception.Response == null || !handleableErrors.Contains(((HttpWebResponse)exception.Response).StatusCode))
            {
                throw exception;
            }
        }

        /// <summary>
        /// Every failure is caught and logged at debug level, and default(T) is returned (null for
        /// reference types). This covers a null or non-HTTP Response, an unreadable stream and
        /// invalid JSON. Call HandleWebException first so that a response body exists.
        /// </summary>
        public T ExtractResponse<T>(WebException exception)
        {
            var response = default(T);
            try
            {
                using (var stream = ((HttpWebResponse)exception.Response).GetResponseStream())
                {
                    using (var streamReader = new StreamReader(stream, Encoding.UTF8))
                    {
                        response = _jsonSerializer.Deserialize<T>(streamReader.ReadToEnd());
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("Extract response from Web exception", ex);
            }
            return response;
        }
    }
}
