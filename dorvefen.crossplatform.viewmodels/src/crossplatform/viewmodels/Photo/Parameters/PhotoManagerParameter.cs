/*
 * Carries what the photo manager needs: owner, optional photo id, path, photo type, file-chooser
 * folder and site. All values are set once in the constructor.
 */
using dorvefen.crossplatform.core.Synchronization.Photo;

namespace dorvefen.crossplatform.viewmodels.Photo.Parameters
{
    public class PhotoManagerParameter
    {
        public int OwnerId { get; private set; }
        public int? PhotoId { get; private set; }
        public string FolderPathForFileChooser { get; private set; }
        public string PhotoPath { get; private set; }
        public SyncPhotoType PhotoType { get; private set; }

        public int SiteId { get; private set; }

        /// <summary>
        /// Arguments come in a different order from the properties: folderPath is fifth and sets
        /// FolderPathForFileChooser.
        /// </summary>
        public PhotoManagerParameter(
            int ownerId,
            int? photoId,
            string photoPath,
            SyncPhotoType type,
            string folderPath,
            int siteId)
        {
            OwnerId = ownerId;
            PhotoId = photoId;
            PhotoPath = photoPath;
            PhotoType = type;
            FolderPathForFileChooser = folderPath;
            SiteId = siteId;
        }
    }
}
