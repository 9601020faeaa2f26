/*
 * Row model for one site in a list, filled once by Init from a site record plus the caller's
 * diagnostic state and image link. Its synchronization flags read false while the site is locked.
 * ImageLink hides a default image for locked, pending or synchronized sites. If the site is
 * neither pending nor synchronized but photo downloads are still queued for it, the row marks a
 * download in progress and listens until that site completes.
 */
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Sites;

namespace dorvefen.viewmodels.Sites
{
    public class SiteListItemViewModel : MvvmCross.ViewModels.MvxNotifyPropertyChanged
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string City { get; set; }
        private bool siteIsWaitingForSynchro;
        private bool siteIsSynchronized;
        private string imageLink;
        private readonly IPhotoSyncService photoSyncService;

        public SiteListItemViewModel(IPhotoSyncService photoSyncService) : base()
        {
            this.photoSyncService = photoSyncService;
        }

        public string ImageLink
        {
            get
            {
                // A default image on a locked site gives null. A real image, or a default one on
                // an unlocked site that is neither pending nor synchronized, is returned as set.
                if (IsDefaultImage && ((IsLocked || SiteIsWaitingForSynchro) || SiteIsSynchronized))
                {
                    return null;
                }
                return imageLink;
            }
            set
            {
                // Raises nothing here; only the two flag setters notify ImageLink.
                imageLink = value;
            }
        }

        public bool IsTemporary { get; set; }

        public DiagnosticState DiagnosticState { get; set; }

        public bool IsLocked { get; set; }

        public bool SiteIsWaitingForSynchro
        {
            // Reads false while locked, even when the stored flag is true.
            get => siteIsWaitingForSynchro && !IsLocked; set
            {
                SetProperty(ref siteIsWaitingForSynchro, value);
                RaisePropertyChanged(nameof(ImageLink));
            }
        }

        /// <summary>
        /// Reads false while locked. Changing it can flip CanChangeSynchronizationState and
        /// ImageLink, hence the extra notifications.
        /// </summary>
        public bool SiteIsSynchronized { get => siteIsSynchronized && !IsLocked; set
            {
                SetProperty(ref siteIsSynchronized, value);
                RaisePropertyChanged(nameof(CanChangeSynchronizationState));
                RaisePropertyChanged(nameof(ImageLink));
            }
        }
        public bool CanChangeSynchronizationState { get => !SiteIsSynchronized && !IsLocked; }
        public bool CanBeDeleted { get => IsTemporary; }
        /// <summary>
        /// Read only inside ImageLink, and setting it raises no notification.
        /// </summary>
        internal bool IsDefaultImage { private get; set; }

        public bool DownloadInProgess { get; private set; }

        public void Init(Site site, DiagnosticState diagnosticState, string imageLink, bool isDefaultImage)
        {
            Id = site.Id;
            Name = site.Name;
            City = site.City;
            // Any other status leaves both false.
            SiteIsWaitingForSynchro = site.SiteStatus == (int)SiteStatus.WaitForSynchro;
            SiteIsSynchronized = site.SiteStatus == (int)SiteStatus.Synchronized;
            IsTemporary = site.IsTemporarySite();
            // IsLocked is set before the check below. A locked site therefore reads as neither
            // pending nor synchronized there and can still start a download wait.
            IsLocked = site.IsLocked;
            DiagnosticState = diagnosticState;
            ImageLink = imageLink;
            IsDefaultImage = isDefaultImage;

            // Subscribes only while a download for this site is still queued. The handler removes
            // itself once that site completes.
            if (!SiteIsWaitingForSynchro && !SiteIsSynchronized && photoSyncService.AnyQueueItemForSite(Id, crossplatform.core.Synchronization.Photo.SyncAction.Download))
            {
                photoSyncService.DownloadSiteSynchronized += OnSiteSynchronized;
                DownloadInProgess = true;
                RaisePropertyChanged(nameof(DownloadInProgess));
            }
        }

        private void OnSiteSynchronized(object sender, crossplatform.core.Synchronization.Photo.SiteSynchronizedEventArgs e)
        {
            
            // The event fires for every site, so only a matching id ends this row's wait.
            if(e.SiteId == this.Id)
            {
                photoSyncService.DownloadSiteSynchronized -= OnSiteSynchronized;
               DownloadInProgess = false;
                RaisePropertyChanged(nameof(DownloadInProgess));

            }
        }
    }
}
