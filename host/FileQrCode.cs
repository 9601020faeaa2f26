/*
 * Scans a QR code from an image file in place of a camera: the image is loaded as RGBA, reduced to
 * one gray byte per pixel and decoded by ZXing for QR codes only.
 */
using System;
using System.Threading.Tasks;
using MvvmCross.Plugin.QrCode;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ZXing;
using ZXing.Common;

namespace dorvefen.host
{
    /// <summary>
    /// The QR code scanner of the host: its camera is the image file named by the setting
    /// DORVEFEN_QRCODE_IMAGE (unset: the scan is cancelled), decoded with ZXing.Net.
    /// </summary>
    public class FileQrCode : BaseMvxQrCode
    {
        protected override Task<Result> ScanNative(string topText, string bottomText, string cameraUnsupportedMessage)
        {
            var path = Environment.GetEnvironmentVariable("DORVEFEN_QRCODE_IMAGE");
            if (string.IsNullOrEmpty(path))
            {
                return Task.FromResult<Result>(null);
            }

            using (var image = Image.Load<Rgba32>(path))
            {
                // The gray buffer is row-major, so pixel (x, y) goes to y * Width + x; for
                // example, x 3, y 2 in a 10-wide image is index 23.
                var gray = new byte[image.Width * image.Height];
                for (var y = 0; y < image.Height; y++)
                {
                    for (var x = 0; x < image.Width; x++)
                    {
                        var p = image[x, y];
                        // The integer luma weights sum to 1000, which keeps the result in byte
                        // range: white gives 255000 / 1000 = 255, and alpha is dropped.
                        gray[y * image.Width + x] = (byte)((p.R * 299 + p.G * 587 + p.B * 114) / 1000);
                    }
                }

                var reader = new BarcodeReaderGeneric { Options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
                var result = reader.Decode(new RGBLuminanceSource(gray, image.Width, image.Height, RGBLuminanceSource.BitmapFormat.Gray8));
                if (result == null)
                {
                    // A file without a readable code throws, unlike an unset path, which gives
                    // null.
                    throw new InvalidOperationException("No QR code found in " + path);
                }
                return Task.FromResult(result);
            }
        }
    }
}
