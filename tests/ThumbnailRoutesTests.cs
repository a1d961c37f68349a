/*
 * Integration tests drive the thumbnail API over HTTP in one in-process host, using a 400x200 PNG
 * saved as a.png and b.png in a temporary storage folder. They cover listing profiles and URL
 * lookup, immediate generation for all profiles or one, a queued background job, and 400 responses
 * carrying the envelope's error message. Each generated file is fetched back through the
 * static-file route and decoded, so its dimensions are checked against the box-fitting rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using SkiaSharp;
using Xunit;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.Images;

namespace GALREVAN.FileManagementService.Tests
{
    // One host for all: BackgroundJob enqueues through Hangfire's static JobStorage.Current.
    public class ThumbnailRoutesTests : IClassFixture<WebApplicationFactory<Program>>
    {
        /// <summary>
        /// Must equal FileUrlBase plus /thumbnails, because the tests compare returned URLs with
        /// strings built from it.
        /// </summary>
        private const string Thumbnails = "http://127.0.0.1:5000/files/thumbnails";
        /// <summary>
        /// Static, so the folder is created once and shared by every test instance and by the host
        /// that reads it.
        /// </summary>
        private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        private readonly HttpClient _client;

        public ThumbnailRoutesTests(WebApplicationFactory<Program> host)
        {
            // Set before CreateClient, because the factory builds the host on first client
            // creation and then reads StorageFolder from environment variables.
            Environment.SetEnvironmentVariable("StorageFolder", Folder);
            _client = host.CreateClient();
            // A blank 400x200 bitmap, since only its dimensions matter; each test constructor
            // rewrites both source files.
            using var image = new SKBitmap(400, 200);
            var png = image.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            File.WriteAllBytes(Path.Combine(Folder, "a.png"), png);
            File.WriteAllBytes(Path.Combine(Folder, "b.png"), png);
        }

        /// <summary>
        /// Sends a GET when body is null and a JSON POST otherwise, and checks the status code
        /// before parsing the envelope.
        /// </summary>
        private async Task<ResponseObject<T>> Send<T>(string route, string body = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            route = "/api/v1/thumbnails" + route;
            var response = body == null
                ? await _client.GetAsync(route)
                : await _client.PostAsync(route, new StringContent(body, null, "application/json"));
            Assert.Equal(status, response.StatusCode);
            return await response.Content.ReadFromJsonAsync<ResponseObject<T>>();
        }

        private async Task AssertThumbnail(string url, int width, int height)
        {
            // Fetching through the client also shows that the static-file mapping serves the
            // written file.
            using var thumbnail = SKBitmap.Decode(await _client.GetByteArrayAsync(url));
            Assert.Equal((width, height), (thumbnail.Width, thumbnail.Height));
        }

        [Fact]
        public async Task ConfigurationListsProfilesAndByProfileDefaultsToMd()
        {
            var profiles = (await Send<List<ThumbnailProfile>>("/thumbnail-configuration")).Data;
            Assert.Equal(new[] { "sm", "md", "lg" }, profiles.Select(p => p.Name));
            Assert.Equal($"{Thumbnails}/md/a.jpg", (await Send<string>("/a.png/by-profile")).Data);
        }

        [Fact]
        public async Task GenerateWritesEveryConfiguredProfile()
        {
            var urls = (await Send<List<string>>("?immediate=true", "[\"a.png\"]")).Data;
            Assert.Equal((await Send<List<string>>("/a.png")).Data, urls);
            // Each expected size keeps the source's 2:1 ratio; the last one is larger than the
            // 400x200 source, so generation enlarges too.
            await AssertThumbnail(urls[0], 100, 50);
            await AssertThumbnail(urls[1], 300, 150);
            await AssertThumbnail(urls[2], 600, 300);
        }

        /// <summary>
        /// Covers three ways of passing a profile: a JSON body for one image, query fields for a
        /// list, or a configured name in the path. For example, a 50x100 box on 400x200 gives
        /// min(0.125, 0.5) = 0.125, so 50x25.
        /// </summary>
        [Theory]
        [InlineData("/a.png/generate-by-profile?immediate=true", "{\"name\":\"body\",\"width\":80,\"height\":80}", "body", 80, 40)]
        [InlineData("/generate-by-profile?name=query&width=50&height=100&immediate=true", "[\"a.png\"]", "query", 50, 25)]
        [InlineData("/generate-by-specific-profile/md?immediate=true", "[\"a.png\"]", "md", 300, 150)]
        public async Task GenerateByProfileWritesThatThumbnail(string route, string body, string name, int width, int height)
        {
            var url = (await Send<string>("/a.png/by-profile?name=" + name)).Data;
            // The single-image route returns a string and the list routes return a one-item array,
            // so the JSON is read generically and brackets and quotes are stripped before
            // comparing.
            Assert.Equal(url, (await Send<JsonElement>(route, body)).Data.ToString().Trim('[', ']', '"'));
            await AssertThumbnail(url, width, height);
        }

        [Fact]
        public async Task BackgroundJobWritesTheThumbnailLater()
        {
            // Without immediate=true, the call is expected to return the URL while the file is
            // written later by the background job.
            Assert.NotEmpty((await Send<List<string>>("/generate-by-specific-profile/sm", "[\"b.png\"]")).Data.Single());
            var url = $"{Thumbnails}/sm/b.jpg";
            // Polls up to 100 times, 100 ms apart (about ten seconds), until the file is served;
            // using b.png means the a.png thumbnails from other tests cannot satisfy the check.
            for (var wait = 0; wait < 100 && !(await _client.GetAsync(url)).IsSuccessStatusCode; wait++)
            {
                await Task.Delay(100);
            }
            await AssertThumbnail(url, 100, 50);
        }

        [Fact]
        public async Task UnknownProfileAndMissingImageAnswer400()
        {
            // The image list is empty, so this 400 can come only from the profile-name lookup.
            var unknown = await Send<object>("/generate-by-specific-profile/none", "[]", HttpStatusCode.BadRequest);
            Assert.Equal("ThumbnailProfile Name Not Found", unknown.ErrorMessage);
            // A missing source file is expected to come back as a 400 through ExecuteFunction's
            // catch.
            await Send<object>("/missing.png/generate-by-profile?immediate=true", "{}", HttpStatusCode.BadRequest);
        }
    }
}
