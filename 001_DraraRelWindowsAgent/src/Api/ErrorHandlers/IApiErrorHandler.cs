/*
 * Contract for turning selected HTTP error statuses into readable API responses instead of
 * exceptions.
 */
using System.Net;
using System.Collections.Generic;

namespace DraraRel.WindowsAgent.Api.ErrorHandlers
{
    public interface IApiErrorHandler
    {
        void HandleWebException(WebException exception, params HttpStatusCode[] handleableErrors);
        T ExtractResponse<T>(WebException exception);
    }
}
