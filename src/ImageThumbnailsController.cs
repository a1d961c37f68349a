/*
 * Serves HTTP endpoints that look up or generate image thumbnails by handing each request to an
 * injected thumbnail processor, with every action body wrapped in ExecuteFunction from the base
 * controller, whose application id argument these handlers do not use. Each generation endpoint
 * either awaits the processor inside the request when immediate is true or enqueues the same call
 * as a Hangfire background job and returns the job id instead. Profiles come from query parameters
 * with fixed defaults, from the request body, or from the configured profile list kept at
 * construction, which the configuration endpoint also returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Hangfire;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.BaseApis.Controllers;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Images;

namespace GALREVAN.FileManagementService.FileApis.Controllers
{
    [ApiController]
    [ApiVersion("1.0")]
    [Route("api/v{api-version:apiVersion}/thumbnails")]
    public class ImageThumbnailsController : FileApiControllerBase
    {
        private readonly INodeImageThumbnailProcessor _nodeImageThumbnailProcessor;
        /// <summary>
        /// Configured profiles, searched by exact name in the specific-profile endpoint and
        /// returned as-is by the configuration endpoint.
        /// </summary>
        private readonly List<ThumbnailProfile> _thumbnailProfiles;

        public ImageThumbnailsController(ThumbnailConfiguration thumbnailConfiguration, 
            INodeImageThumbnailProcessor nodeImageThumbnailProcessor,
            IFileUrlGenerator fileUrlGenerator,
            IPermissionValidatorResolver permissionValidatorResolver,
            IHttpRequestHelper httpRequestHelper,
            ILogger<ImageThumbnailsController> logger) : base(fileUrlGenerator, permissionValidatorResolver, httpRequestHelper, logger)
        {
            _nodeImageThumbnailProcessor = nodeImageThumbnailProcessor;
            // Only the profile list is kept from the configuration object; the configuration
            // itself is not stored.
            _thumbnailProfiles = thumbnailConfiguration.Profiles;
        }

        [HttpGet("{imgUrl}")]
        [ProducesResponseType(typeof(ResponseList<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetImageThumbnailUrls(string imgUrl)
        {
            var response = await ExecuteFunction(async (applicationId) =>
            {
                // The lambda contains no await, so it returns a completed task wrapping the
                // processor's synchronous result.
                var thumbnailImages = _nodeImageThumbnailProcessor.GetThumbnailUrls(imgUrl);
                return thumbnailImages;
            });
            return response;
        }

        [HttpGet("{imgUrl}/by-profile")]
        [ProducesResponseType(typeof(ResponseObject<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetImageThumbnailUrl(string imgUrl,
            [FromQuery] string name,
            [FromQuery] int? width,
            [FromQuery] int? height,
            [FromQuery] int? quality)
        {
            var response = await ExecuteFunction(async (applicationId) =>
            {
                // Each missing or empty value falls back to a default, so a request with only
                // ?width=500 builds profile "md" at 500 by 200 with quality 80; the profile is
                // built per request and not matched against the configured list.
                var thumbNailProfile = new ThumbnailProfile()
                {
                    Name = string.IsNullOrEmpty(name) ? "md" : name,
                    Width = width ?? 300,
                    Height = height ?? 200,
                    ImageQuality = quality ?? 80
                };

                var thumbnailImage = _nodeImageThumbnailProcessor.GetThumbnailUrl(imgUrl, thumbNailProfile);
                return thumbnailImage;
            });
            return response;
        }


        [HttpPost]
        [ProducesResponseType(typeof(ResponseList<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GenerateThumbnails([FromBody] List<string> imgUrls, [FromQuery] bool immediate = false)
        {
            var response = await ExecuteFunction(async (applicationId) =>
            {
                // When immediate is true, generation finishes within this request and the response
                // holds the generated URLs.
                if (immediate)
                {
                    var generatedThumbnails = await _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imgUrls);
                    return generatedThumbnails;
                }
                else
                {
                    // Hangfire records this call with its evaluated imgUrls argument and runs it
                    // later on a worker, so the caller gets only the job id wrapped in a
                    // one-element list, not thumbnail URLs.
                    var backgroundJobId = BackgroundJob.Enqueue(() =>
                        _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imgUrls));
                    return new List<string>() { backgroundJobId.ToString() };
                }
            });
            return response;
        }

        /// <summary>
        /// Returns a single string, either the generated URL or a job id, and passes the body
        /// profile through unchanged with no defaults applied.
        /// </summary>
        [HttpPost("{imgUrl}/generate-by-profile")]
        [ProducesResponseType(typeof(ResponseObject<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GenerateThumbnail(string imgUrl,
            [FromBody] ThumbnailProfile thumbnailProfile,
            [FromQuery] bool immediate = false)
        {

            var response = await ExecuteFunction(async (applicationId) =>
            {
                if (immediate)
                {
                    var generatedImageUrl = await _nodeImageThumbnailProcessor.GenerateThumbnailAsync(imgUrl, thumbnailProfile);
                    return generatedImageUrl;
                }
                else
                {
                    // The profile object is stored with the job as a call argument, along with
                    // imgUrl.
                    var backgroundJobId = BackgroundJob.Enqueue(() => _nodeImageThumbnailProcessor.GenerateThumbnailAsync(imgUrl, thumbnailProfile));
                    return backgroundJobId.ToString();
                }
            });
            return response;
        }

        [HttpPost("generate-by-profile")]
        [ProducesResponseType(typeof(ResponseList<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GenerateThumbnailsByProfile([FromBody] List<string> imageUrls,
            [FromQuery] string name,
            [FromQuery] int? width,
            [FromQuery] int? height,
            [FromQuery] int? quality,
            [FromQuery] bool immediate = false)
        {

            var response = await ExecuteFunction(async (applicationId) =>
            {

                // These defaults repeat those in GetImageThumbnailUrl, so changing them means
                // changing both places.
                var thumbnailProfile = new ThumbnailProfile()
                {
                    Name = string.IsNullOrEmpty(name) ? "md" : name,
                    Width = width ?? 300,
                    Height = height ?? 200,
                    ImageQuality = quality ?? 80
                };
                if (immediate)
                {
                    var generatedThumbnails = await _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imageUrls, thumbnailProfile);
                    return generatedThumbnails;
                }
                else
                {
                    // The built profile and the URL list become arguments of the enqueued job.
                    var backgroundJobId = BackgroundJob.Enqueue(() => _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imageUrls, thumbnailProfile));
                    return new List<string> { backgroundJobId.ToString() };
                }
            });
            return response;
        }

        /// <summary>
        /// Shares the C# method name with the query-based overload but takes the profile name from
        /// the route and only accepts names from the configured list.
        /// </summary>
        [HttpPost("generate-by-specific-profile/{thumbnailProfileName}")]
        [ProducesResponseType(typeof(ResponseList<string>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GenerateThumbnailsByProfile([FromBody] List<string> imageUrls, string thumbnailProfileName, [FromQuery] bool immediate = false)
        {
            var response = await ExecuteFunction(async (applicationId) =>
            {
                // Names are compared with ==, which is case-sensitive, and if several profiles
                // share a name the first in configuration order is used.
                var thumbNailProfile = this._thumbnailProfiles.FirstOrDefault(x => x.Name == thumbnailProfileName);
                if (thumbNailProfile == null)
                {
                    // Thrown before any generation or enqueue, so an unknown name never creates a
                    // job; how it becomes an HTTP response is left to ExecuteFunction.
                    throw new Exception("ThumbnailProfile Name Not Found");
                }
                if (immediate)
                {
                    var generatedThumbnails = await _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imageUrls, thumbNailProfile);
                    return generatedThumbnails;
                }
                else
                {
                    var backgroundJobId = BackgroundJob.Enqueue(() => _nodeImageThumbnailProcessor.GenerateThumbnailsAsync(imageUrls, thumbNailProfile));
                    return new List<string> { backgroundJobId.ToString() };
                }
            });
            return response;
        }

        [HttpGet("thumbnail-configuration")]
        [ProducesResponseType(typeof(ResponseList<ThumbnailProfile>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetThumbnailConfiguration()
        {
            var response = await ExecuteFunction(async (applicationId) =>
            {
                // Returns the same list object held by the controller, with no filtering or
                // copying here.
                return _thumbnailProfiles;
            });
            return response;
        }
    }
}
