/*
 * Gives derived API controllers one wrapper that runs a handler with the caller's application id
 * and wraps its outcome in a ResponseObject envelope. On success the handler's value becomes Data
 * in a 200 response. Any exception is logged and returned as a 400 whose ErrorMessage holds only
 * the exception message.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;

namespace GALREVAN.FileManagementService.BaseApis.Controllers
{
    public abstract class FileApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected FileApiControllerBase(IFileUrlGenerator fileUrlGenerator,
            IPermissionValidatorResolver permissionValidatorResolver,
            IHttpRequestHelper httpRequestHelper,
            ILogger logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        protected async Task<IActionResult> ExecuteFunction<T>(Func<string, Task<T>> function)
        {
            try
            {
                // The id lookup runs inside the try as well, so a failure while reading the
                // request also becomes a 400 rather than escaping the controller.
                return Ok(new ResponseObject<T> { Data = await function(_httpRequestHelper.GetApplicationId(Request)) });
            }
            catch (Exception exception)
            {
                // The full exception, with its stack, goes only to the log; the client sees just
                // the message text.
                _logger.LogError(exception, "Request failed");
                return BadRequest(new ResponseObject<T> { ErrorMessage = exception.Message });
            }
        }
    }
}
