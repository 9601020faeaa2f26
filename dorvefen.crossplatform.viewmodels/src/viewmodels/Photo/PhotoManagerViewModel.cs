/*
 * Lets the user view, capture, pick or delete a single photo, and hands the outcome back to the
 * caller on close. Initialize reads the navigation parameter to decide whether the photo is
 * already on disk, absent, or has to be downloaded. In the download case it subscribes to the
 * photo sync service and queues a download unless one is already queued. The success or error
 * handler, a successful capture or pick, a delete and the close each detach those handlers. The
 * status, the image path and the changed and deleted flags are the state shared by these paths,
 * and the last three form the close result.
 */
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using dorvefen.crossplatform.viewmodels;
using dorvefen.crossplatform.viewmodels.Helpers.Photos;
using dorvefen.crossplatform.viewmodels.Photo.Parameters;
using MvvmCross.Commands;
using MvvmCross.Plugin.File;
using System;
using System.Threading.Tasks;

namespace dorvefen.viewmodels.Photo
{
    public class PhotoManagerViewModel : ExtendViewModel<PhotoManagerParameter, PhotoManagerResult>
    {
        /// <summary>
        /// Raised after the awaited download succeeds or fails, once the displayed image has been
        /// updated.
        /// </summary>
        public event EventHandler DownloadComplete;

        private readonly IMvxFileStore fileService;
        private readonly IImageHelper imageHelper;
        private readonly IPhotoSyncService photoSyncService;
        private readonly IDevicesService devicesService;
        private readonly IDeviceFindingService deviceConstatsService;
        private string imagePath;
        private byte[] bytes;
        /// <summary>
        /// Camera placeholder, read once in the constructor and returned by Bytes whenever no photo
        /// is loaded.
        /// </summary>
        private readonly byte[] defaultImageContent;
        /// <summary>
        /// imageHasChanged and imageDeleted are reported in the close result. A new image clears
        /// imageDeleted and a delete clears imageHasChanged, so at most one is true.
        /// </summary>
        private bool imageHasChanged;
        private bool imageDeleted;
        /// <summary>
        /// Drives GetPhotoPath and PhotoBeingDownloading. Assigning it raises nothing, so the code
        /// that changes it raises PhotoBeingDownloading itself.
        /// </summary>
        private PhotoStatus photoStatus;

        public byte[] Bytes
        {
            get
            {
                // A null or empty array counts as no image, so the view gets the placeholder
                // instead of nothing.
                if (HasImage)
                    return bytes;

                return defaultImageContent;
            }

            set
            {
                bytes = value;
                RaisePropertyChanged(() => Bytes);
                // HasImage derives from the same field, so it is notified alongside.
                RaisePropertyChanged(() => HasImage);
            }
        }

        public bool HasImage => bytes != null && bytes.Length > 0;

        /// <summary>
        /// True only while waiting for the queued download. Both sync handlers ignore events while
        /// it is false.
        /// </summary>
        public bool DownloadInProgress { get; set; }
        public bool PhotoBeingDownloading => photoStatus == PhotoStatus.Download;

        public PhotoManagerViewModel(IMvxFileStore fileService, IImageHelper imageHelper
                                    , IPhotoSyncService photoSyncService, IDevicesService devicesService 
                                    , IDeviceFindingService deviceConstatsService)
        {
            this.fileService = fileService;
            this.imageHelper = imageHelper;
            this.photoSyncService = photoSyncService;
            this.devicesService = devicesService;
            this.deviceConstatsService = deviceConstatsService;

            // Loaded up front so Bytes has a fallback from the first binding.
            fileService.TryReadBinaryFile("Ressources/images/camera.png", out defaultImageContent);

            PageTitle = GetLabel("mobile.view.PhotoManagerViewModel.title");
            TakePictureCommand = new MvxAsyncCommand(this.TakePictureExecute);
            ChoosePictureCommand = new MvxAsyncCommand(this.ChoosePictureExecute);
            DeleteRequestedCommand = new MvxCommand(this.DeleteRequestedExecute);
        }

        public override async Task Initialize()
        {
            await base.Initialize();

            // An id without a local path means the file must be fetched. Any non-blank path means
            // it is already on disk (Done). No id and no path gives None, which shows whatever is
            // at FolderPathForFileChooser.
            if (parameter.PhotoId.HasValue)
            {
                if (string.IsNullOrWhiteSpace(parameter.PhotoPath))
                {
                    DownloadInProgress = true;
                    photoStatus = PhotoStatus.Download;
                    // The handlers are attached even when the photo is already queued, because the
                    // earlier request's outcome is what this screen waits for.
                    photoSyncService.Synchronized += PhotoSyncService_Synchronized;
                    photoSyncService.Error += PhotoSyncService_Error;
                    ManageRequeue();
                }
                else
                {
                    photoStatus = PhotoStatus.Done;
                }
            }
            else
            {
                photoStatus = string.IsNullOrWhiteSpace(parameter.PhotoPath) ? PhotoStatus.None : PhotoStatus.Done;
            }

            // In the Download case this loads the waiting placeholder, which the Synchronized or
            // Error handler later replaces.
            imagePath = GetPhotoPath();

            if (fileService.TryReadBinaryFile(imagePath, out byte[] content))
                Bytes = content;

            // photoStatus was assigned above without notification, so the view is told once here.
            await RaisePropertyChanged(() => PhotoBeingDownloading);
        }

        private void ManageRequeue()
        {
            // Returning when the photo is already queued avoids a second queue entry for the same
            // photo.
            if (!parameter.PhotoId.HasValue || (photoSyncService.IsPhotoInQueue(parameter.PhotoId.Value)))
                return;

            int? deviceId;
            int? findingId;

            // The owner id fills exactly one slot: Device fills deviceId, and every other type is
            // treated as a finding.
            if (parameter.PhotoType == SyncPhotoType.Device)
            {
                deviceId = parameter.OwnerId;
                findingId = null;
            }
            else
            {
                findingId = parameter.OwnerId;
                deviceId = null;
            }

            photoSyncService.Download(parameter.PhotoId.Value, parameter.PhotoType, parameter.SiteId, deviceId, findingId, SyncPriority.None);
        }

        private void PhotoSyncService_Synchronized(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            // The service raises this for every queue item, so events for other photos, or events
            // that arrive after the wait was superseded, are ignored.
            if (!DownloadInProgress || e.QueueItem.PhotoId != parameter.PhotoId)
                return;

            // Any other photo type leaves imagePath at the waiting placeholder.
            switch (e.QueueItem.PhotoType)
            {
                case SyncPhotoType.Device:
                    imagePath = GetDeviceImagePath(e.QueueItem.DeviceId);
                    break;
                case SyncPhotoType.Finding:
                    imagePath = GetFindingImagePath(e.QueueItem.FindingId);
                    break;
            }

            imageHasChanged = true;
            imageDeleted = false;
            photoStatus = PhotoStatus.Done;

            // The lookups return an empty string when there is no owner id and null when the
            // record is missing. Both cases skip the read and keep the previous bytes.
            if (!string.IsNullOrWhiteSpace(imagePath) && fileService.TryReadBinaryFile(imagePath, out byte[] content))
                Bytes = content;

            photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
            photoSyncService.Error -= PhotoSyncService_Error;
            RaisePropertyChanged(() => PhotoBeingDownloading);
            DownloadComplete?.Invoke(this, new EventArgs());
        }

        private string GetDeviceImagePath(int? owner)
        {
            if (!owner.HasValue)
                return string.Empty;

            var device = devicesService.GetById(owner.Value);

            return device?.ImminentDangerImageName;
        }

        private string GetFindingImagePath(int? owner)
        {
            if (!owner.HasValue)
                return string.Empty;

            var finding = deviceConstatsService.GetById(owner.Value);

            return finding?.LocalImageName;
        }

        /// <summary>
        /// On failure the broken-photo image is shown and imagePath points at it. The change flags
        /// are left as they were.
        /// </summary>
        private void PhotoSyncService_Error(object sender, SyncEventArgs<PhotoQueueItem> e)
        {
            if (!DownloadInProgress || e.QueueItem.PhotoId != parameter.PhotoId)
                return;

            photoStatus = PhotoStatus.Error;
            imagePath = GetPhotoPath();

            if (!string.IsNullOrWhiteSpace(imagePath) && fileService.TryReadBinaryFile(imagePath, out byte[] content))
                Bytes = content;

            photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
            photoSyncService.Error -= PhotoSyncService_Error;
            RaisePropertyChanged(() => PhotoBeingDownloading);
            DownloadComplete?.Invoke(this, new EventArgs());
        }

        public IMvxAsyncCommand TakePictureCommand { get; }
        public IMvxAsyncCommand ChoosePictureCommand { get; }
        public IMvxCommand DeleteRequestedCommand { get; }

        private async Task TakePictureExecute() => ManageImage(await imageHelper.TakePicture(parameter.FolderPathForFileChooser));

        private async Task ChoosePictureExecute() => ManageImage(await imageHelper.ChoosePicture(parameter.FolderPathForFileChooser));

        /// <summary>
        /// The helper is given FolderPathForFileChooser, and on success the file is read back from
        /// that same path. A failed capture or an unreadable file leaves all state unchanged.
        /// </summary>
        private void ManageImage(crossplatform.core.Image.ImageResult imageResult)
        {
            if (imageResult.Success && fileService.TryReadBinaryFile(parameter.FolderPathForFileChooser, out byte[] content))
            {
                imagePath = parameter.FolderPathForFileChooser;
                Bytes = content;
                imageHasChanged = true;
                imageDeleted = false;
                // A local picture supersedes the pending download, so the handlers are detached
                // and later sync events go unhandled.
                DownloadInProgress = false;
                photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
                photoSyncService.Error -= PhotoSyncService_Error;
                photoStatus = PhotoStatus.Done;
                RaisePropertyChanged(() => PhotoBeingDownloading);
            }
        }

        protected override Task CloseExecute()
        {
            bytes = null;
            // Removing a handler that was never attached does nothing in C#, so this runs safely
            // whatever the status is.
            photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
            photoSyncService.Error -= PhotoSyncService_Error;
            return navigationService.Close(this, new PhotoManagerResult(imageHasChanged, imageDeleted, imagePath));
        }

        private void DeleteRequestedExecute()
        {
            // The deletion is reported only on close. imagePath is kept, so the caller decides
            // what to do with the file. Like a local pick, it supersedes any pending download, so
            // a late download does not bring the photo back.
            Bytes = null;
            imageHasChanged = false;
            imageDeleted = true;
            DownloadInProgress = false;
            photoSyncService.Synchronized -= PhotoSyncService_Synchronized;
            photoSyncService.Error -= PhotoSyncService_Error;
        }

        /// <summary>
        /// With status None the view shows whatever is at FolderPathForFileChooser, the path that
        /// captures and picks are later read from.
        /// </summary>
        private string GetPhotoPath() => photoStatus switch
        {
            PhotoStatus.Done => parameter.PhotoPath,
            PhotoStatus.Download => @"Ressources/images/photo_waiting.png",
            PhotoStatus.Error => @"Ressources/images/photo_broken.png",
            _ => parameter.FolderPathForFileChooser,
        };
    }
}
