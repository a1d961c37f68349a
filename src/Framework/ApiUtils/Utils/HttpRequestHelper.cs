/*
 * Reads the calling application's id from the X-Application-Id request header.
 */
using Microsoft.AspNetCore.Http;

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        string GetApplicationId(HttpRequest request);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public string GetApplicationId(HttpRequest request)
        {
            // The header's StringValues converts to null when the header is absent, and to a
            // comma-joined string when it was sent more than once.
            return request.Headers["X-Application-Id"];
        }
    }
}
