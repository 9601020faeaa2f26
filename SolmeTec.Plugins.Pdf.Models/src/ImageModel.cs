/*
 * Image description for drawing: raw bytes or Base64 text, a scale percent, a position, the
 * original width and height, and a file name.
 */
namespace SolmeTec.Plugins.Pdf.Models
{
    public class ImageModel
    {
        public byte[] Content { get; set; }
        public string Base64Content { get; set; }
        public float Percent { get; set; }
        public float PositionX { get; set; }
        public float PositionY { get; set; }
        public int OriginalWidth { get; set; }
        public string FileName { get; set; }
        public int OriginalHeight { get; set; }
    }
}
