// Stand-in for MvvmCross's PictureChooser plugin implementation: the camera and the gallery are image files named by settings.
using System;
using System.IO;
using System.Threading.Tasks;

namespace MvvmCross.Plugin.PictureChooser
{
    /// <summary>
    /// The camera gives the file named by DORVEFEN_CAMERA_IMAGE, the gallery the file named by
    /// DORVEFEN_GALLERY_IMAGE. No file set or found means the user cancelled: the result is null.
    /// </summary>
    public class MvxPictureChooserTask : IMvxPictureChooserTask
    {
        public const string CameraImageSetting = "DORVEFEN_CAMERA_IMAGE";
        public const string GalleryImageSetting = "DORVEFEN_GALLERY_IMAGE";

        public Task<Stream> TakePictureAsync(int maxPixelDimension, int percentQuality)
        {
            return Task.FromResult(Open(Environment.GetEnvironmentVariable(CameraImageSetting)));
        }

        public Task<Stream> ChoosePictureFromLibraryAsync(int maxPixelDimension, int percentQuality)
        {
            return Task.FromResult(Open(Environment.GetEnvironmentVariable(GalleryImageSetting)));
        }

        private static Stream Open(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !System.IO.File.Exists(imagePath))
            {
                return null;
            }

            return new MemoryStream(System.IO.File.ReadAllBytes(imagePath));
        }
    }
}
