/*
 * Takes a photo with the camera or picks one from the library after asking for permissions, then
 * writes it to a given path through the MvvmCross file store. The result holds that path and a
 * success flag. Every take or choose call runs through Execute, which turns any exception into a
 * tracked error and a default result. Afterwards Execute always resolves a fresh picture chooser
 * from the IoC container. Deletion ignores blank or missing paths and tracks failures instead of
 * throwing them.
 */
using dorvefen.crossplatform.core.Image;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Sites;
using MvvmCross;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MvvmCross.Plugin.File;
using static dorvefen.crossplatform.core.extensions.InstalledBase.SiteExtensions;
using static dorvefen.crossplatform.core.extensions.Tracking.Error;
using static MvvmCross.Plugin.PictureChooser.MvxPictureChooserExtensions;
using MvvmCross.Plugin.PictureChooser;
using Xamarin.Essentials;

namespace dorvefen.crossplatform.viewmodels.Helpers
{
    public class ImageHelper : IImageHelper
    {

        /// <summary>
        /// Not readonly because RefreshPictureChooser replaces it after every take or choose call.
        /// </summary>
        private IMvxPictureChooserTask pictureChooser;
        private readonly IMvxFileStore fileStore;

        public ImageHelper(IMvxPictureChooserTask pictureChooser, IMvxFileStore fileStore)
        {
            this.pictureChooser = pictureChooser;
            this.fileStore = fileStore;
        }

        public Task<ImageResult> TakePicture(Site site)
        {
            return TakePicture(site.GetNewImageFilePath());
        }

        public Task<ImageResult> TakePicture(string imagePath)
        {
            return Execute(() => TakePictureExecute(imagePath));
        }

        public Task<ImageResult> ChoosePicture(Site site)
        {
            return ChoosePicture(site.GetNewImageFilePath());
        }
        public Task<ImageResult> ChoosePicture(string imagePath)
        {
            return Execute(() => ChoosePictureExecute(imagePath));
        }

        public void DeletePicture(string imagePath)
        {
            DeletePicture(imagePath, null);
        }
        public void DeletePicture(string imagePath, Action deleteExtension)
        {
            DeletePictureExecute(imagePath);
            deleteExtension?.Invoke();
        }

        /// <summary>
        /// Returns true only when hasImage is set and the confirmation yields true. In that case
        /// the file is deleted and then deleteExtension runs. Otherwise nothing is touched.
        /// </summary>
        public async Task<bool> DeletePicture(bool hasImage, string localImageName, Func<Task<bool>> confirmation, Action deleteExtension)
        {
            if (!hasImage)
            {
                return false;
            }

            var deleteImage = await confirmation?.Invoke();
            if (deleteImage)
            {
                DeletePicture(localImageName, deleteExtension);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Camera permission is checked first, and storage write is requested only if the camera is
        /// granted. Both must be granted for the result to be true.
        /// </summary>
        public async Task<bool> VerifyAndAskPermissions()
        {
            if (await CheckAndRequestPermissionAsync(new Permissions.Camera()) != PermissionStatus.Granted)
            {
                return false;
            }

            return await CheckAndRequestPermissionAsync(new Permissions.StorageWrite()) == PermissionStatus.Granted;
        }

        #region Private methods

        private async Task<ImageResult> TakePictureExecute(string imagePath)
        {
            //take picture
            if (!await VerifyAndAskPermissions())
            {
                // A denied permission returns a default result without opening the camera.
                return default(ImageResult);
            }

            // The MvvmCross arguments are the maximum pixel dimension and the percent quality. The
            // stream is disposed once it has been saved.
            using (var pictureStream = await pictureChooser.TakePictureAsync(750, 100))
            {
                //save result
                return ManagePictureResult(imagePath, pictureStream);
            }
        }

        private async Task<ImageResult> ChoosePictureExecute(string imagePath)
        {
            //load picture
            var status = await CheckAndRequestPermissionAsync(new Permissions.Photos());
            // Library picking needs only the photos permission, not the camera or storage
            // permissions.
            if (status != PermissionStatus.Granted)
            {
                return default(ImageResult);
            }

            using (var pictureStream = await pictureChooser.ChoosePictureFromLibraryAsync(750, 100))
            {
                return ManagePictureResult(imagePath, pictureStream);
            }
        }

        /// <summary>
        /// Wraps a take or choose flow. An exception is tracked and turned into a default result
        /// rather than reaching the caller.
        /// </summary>
        private async Task<ImageResult> Execute(Func<Task<ImageResult>> imageFunction)
        {
            try
            {
                return await imageFunction.Invoke();
            }
            catch (Exception ex)
            {
                dorvefen.crossplatform.core.extensions.Tracking.Error.Track(Create(ex));
                return default(ImageResult);
            }
            finally
            {
                // Runs on success, on a default result and after an exception alike, so the next
                // call always uses a newly resolved chooser.
                RefreshPictureChooser();
            }
        }

        private ImageResult ManagePictureResult(string imagePath, Stream pictureStream)
        {
            // A null or empty stream, for example when the user cancels, yields a default result,
            // and no file is written.
            if (pictureStream != null && pictureStream.Length > 0)
            {
                return SavePicture(imagePath, pictureStream);
            }
            else
            {
                return default(ImageResult);
            }
        }

        private ImageResult SavePicture(string imagePath, Stream pictureStream)
        {
            //convert stream to a byte[]
            using (var memoryStream = new MemoryStream())
            {
                // The stream is buffered in memory because WriteFile takes a byte array. The
                // target folder is created first so that a path in a new directory can be written.
                pictureStream.CopyTo(memoryStream);
                fileStore.EnsureFolderExists(Path.GetDirectoryName(imagePath));
                fileStore.WriteFile(imagePath, memoryStream.ToArray());
            }

            return new ImageResult()
            {
                Path = imagePath,
                Success = true
            };
        }

        private void DeletePictureExecute(string imagePath)
        {
            // A blank path or a missing file makes this a no-op. A failing delete is tracked and
            // swallowed.
            if (!string.IsNullOrWhiteSpace(imagePath) && fileStore.Exists(imagePath))
            {
                try
                {
                    fileStore.DeleteFile(imagePath);
                }
                catch (Exception ex)
                {
                    core.extensions.Tracking.Error.Track(Create(ex));
                }
            }
        }

        /// <summary>
        /// The user is prompted only when the current status is not granted. The returned status is
        /// whichever came last, the checked one or the requested one.
        /// </summary>
        private async Task<PermissionStatus> CheckAndRequestPermissionAsync<T>(T permission)
            where T : Permissions.BasePermission
        {
            var status = await permission.CheckStatusAsync();
            if (status != PermissionStatus.Granted)
            {
                status = await permission.RequestAsync();
            }

            return status;
        }

        private void RefreshPictureChooser()
        {
            pictureChooser = Mvx.IoCProvider.Resolve<IMvxPictureChooserTask>();
        }
        #endregion
    }
}
