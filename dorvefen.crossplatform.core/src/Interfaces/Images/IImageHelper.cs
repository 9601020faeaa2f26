/*
 * Declares photo capture and selection, each either for a site or for an explicit image path, plus
 * deletion and a permission check.
 */
using dorvefen.crossplatform.core.Image;
using dorvefen.crossplatform.core.Sites;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces.Images
{
    public interface IImageHelper : IService
    {
        Task<ImageResult> TakePicture(Site site);
        Task<ImageResult> TakePicture(string imagePath);
        Task<ImageResult> ChoosePicture(Site site);
        Task<ImageResult> ChoosePicture(string imagePath);
        void DeletePicture(string imagePath);
        void DeletePicture(string imagePath, System.Action deleteExtension);
        /// <summary>
        /// Combines a caller-supplied confirmation callback with an extra deletion action, and
        /// reports the outcome as an asynchronous bool.
        /// </summary>
        Task<bool> DeletePicture(bool hasImage, string localImageName, System.Func<Task<bool>> confirmation, System.Action deleteExtension);
        Task<bool> VerifyAndAskPermissions();
    }
}
