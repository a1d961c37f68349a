/*
 * Creates JPEG thumbnails of stored images and computes the public URLs they are served from. Disk
 * paths and URLs share one scheme, thumbnails/{profile name}/{image path with a .jpg extension},
 * resolved against the storage folder for files and against the URL base for links, so a
 * thumbnail's URL is known without generating it. The generation methods all funnel into
 * GenerateAsync, with either every configured profile or one given profile. The URL methods use
 * the same path helper, so URLs returned after generation match those from GetThumbnailUrls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using SkiaSharp;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Images;

namespace GALREVAN.FileManagementService.ImageThumbnailGenerator
{
    /// <summary>
    /// Bound from the ThumbnailConfiguration section at startup; the order of Profiles sets the
    /// order of the URLs returned for all profiles.
    /// </summary>
    public class ThumbnailConfiguration
    {
        public List<ThumbnailProfile> Profiles { get; set; }
    }

    public interface INodeImageThumbnailProcessor
    {
        List<string> GetThumbnailUrls(string imgUrl);
        string GetThumbnailUrl(string imgUrl, ThumbnailProfile thumbnailProfile);
        Task<List<string>> GenerateThumbnailsAsync(List<string> imgUrls);
        Task<List<string>> GenerateThumbnailsAsync(List<string> imgUrls, ThumbnailProfile thumbnailProfile);
        Task<string> GenerateThumbnailAsync(string imgUrl, ThumbnailProfile thumbnailProfile);
    }

    public class NodeImageThumbnailProcessor : INodeImageThumbnailProcessor
    {
        private readonly List<ThumbnailProfile> _thumbnailProfiles;
        private readonly IFileUrlGenerator _fileUrlGenerator;
        private readonly string _storageFolder;

        public NodeImageThumbnailProcessor(ThumbnailConfiguration thumbnailConfiguration,
            IFileUrlGenerator fileUrlGenerator,
            IConfiguration configuration)
        {
            _thumbnailProfiles = thumbnailConfiguration.Profiles;
            _fileUrlGenerator = fileUrlGenerator;
            _storageFolder = configuration["StorageFolder"];
        }

        public List<string> GetThumbnailUrls(string imgUrl)
        {
            // One URL per configured profile, in configuration order; nothing on disk is checked.
            return _thumbnailProfiles.Select(thumbnailProfile => GetThumbnailUrl(imgUrl, thumbnailProfile)).ToList();
        }

        public string GetThumbnailUrl(string imgUrl, ThumbnailProfile thumbnailProfile)
        {
            return _fileUrlGenerator.GetFileUrl(GetThumbnailPath(imgUrl, thumbnailProfile));
        }

        public Task<List<string>> GenerateThumbnailsAsync(List<string> imgUrls)
        {
            return GenerateAsync(imgUrls, _thumbnailProfiles);
        }

        public Task<List<string>> GenerateThumbnailsAsync(List<string> imgUrls, ThumbnailProfile thumbnailProfile)
        {
            return GenerateAsync(imgUrls, new[] { thumbnailProfile });
        }

        public async Task<string> GenerateThumbnailAsync(string imgUrl, ThumbnailProfile thumbnailProfile)
        {
            // Reuses the batch path with one image and one profile, so the result list has exactly
            // one entry, read at index 0.
            return (await GenerateThumbnailsAsync(new List<string> { imgUrl }, thumbnailProfile))[0];
        }

        /// <summary>
        /// Results are ordered image by image, and within each image profile by profile, so 2
        /// images with 3 profiles give a1, a2, a3, b1, b2, b3. A missing source file throws from
        /// ReadAllBytesAsync and ends the batch, but thumbnails already written stay on disk.
        /// </summary>
        private async Task<List<string>> GenerateAsync(List<string> imgUrls, IEnumerable<ThumbnailProfile> thumbnailProfiles)
        {
            var thumbnailUrls = new List<string>();
            foreach (var imgUrl in imgUrls)
            {
                // The image path is taken relative to the storage folder, and the whole file is
                // read into memory before decoding.
                using var image = SKBitmap.Decode(await File.ReadAllBytesAsync(Path.Combine(_storageFolder, imgUrl)));
                foreach (var thumbnailProfile in thumbnailProfiles)
                {
                    // The smaller of the two ratios fits the image inside the box while keeping
                    // its aspect ratio: a 400x200 source with an 80x80 profile gives min(0.2, 0.4)
                    // = 0.2, so 80x40. A ratio above 1 enlarges the image.
                    var scale = Math.Min((double)thumbnailProfile.Width / image.Width, (double)thumbnailProfile.Height / image.Height);
                    // WithSize keeps the source color type and alpha settings and changes only the
                    // dimensions; rounding turns fractional sizes into whole pixels.
                    var size = image.Info.WithSize((int)Math.Round(image.Width * scale), (int)Math.Round(image.Height * scale));
                    // Linear filtering with linear mipmaps blends neighbouring pixels, which
                    // smooths strong downscaling.
                    using var thumbnail = image.Resize(size, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                    // ImageQuality is passed straight to the JPEG encoder as its 0 to 100 quality.
                    using var jpeg = thumbnail.Encode(SKEncodedImageFormat.Jpeg, thumbnailProfile.ImageQuality);
                    var thumbnailFile = new FileInfo(Path.Combine(_storageFolder, GetThumbnailPath(imgUrl, thumbnailProfile)));
                    // Creates the profile folder, and any subfolders taken from the image path,
                    // when they are missing; an existing folder is not an error.
                    thumbnailFile.Directory.Create();
                    // An existing thumbnail at the same path is overwritten.
                    await File.WriteAllBytesAsync(thumbnailFile.FullName, jpeg.ToArray());
                    thumbnailUrls.Add(GetThumbnailUrl(imgUrl, thumbnailProfile));
                }
            }
            return thumbnailUrls;
        }

        private static string GetThumbnailPath(string imgUrl, ThumbnailProfile thumbnailProfile)
        {
            // ChangeExtension replaces only the last extension, so photos/a.png becomes
            // thumbnails/md/photos/a.jpg, and a name without an extension gains .jpg.
            return $"thumbnails/{thumbnailProfile.Name}/{Path.ChangeExtension(imgUrl, "jpg")}";
        }
    }
}
