/*
 * Describes one thumbnail size: a name, the pixel box the image is fitted into, and the JPEG
 * quality used when encoding.
 */
namespace GALREVAN.Framework.Images
{
    public class ThumbnailProfile
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int ImageQuality { get; set; }
    }
}
