/*
 * Turns photo work on sites, devices and device findings into queued PhotoQueueItem records, then
 * carries each one out when the base queue runner calls Do. The public Download, Upload and Delete
 * overloads stamp items with the logged-in user's id and pass them to Queue. Upload and Delete
 * also save the affected entity's photo fields through UpdateOnly first. Do dispatches on the
 * item's action to DoDownload, DoUpload or DoDelete, which call the photos service and write the
 * resulting server id or local path back onto the diagnostic, device or finding. When the last
 * upload or download for a site finishes, a site-synchronized event is raised on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dorvefen.crossplatform.core.extensions.InstalledBase;
using dorvefen.crossplatform.core.Exceptions;
using dorvefen.crossplatform.core.Interfaces.Images;
using dorvefen.crossplatform.core.Interfaces.Settings;
using dorvefen.crossplatform.core.Interfaces.Sites;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;
using MvvmCross.Logging;
using dorvefen.crossplatform.core.Devices;
using MvvmCross.Base;
using dorvefen.crossplatform.core.Interfaces.Devices;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.services.Synchronization;
using Xamarin.Essentials;

namespace dorvefen.crossplatform.services.Images
{
    public class PhotoSyncService : BaseSyncService<PhotoQueueItem>, IPhotoSyncService
    {
        private readonly ISettingsService settingsService;
        private readonly IPhotosService photosService;
        private readonly IDiagnosticsService diagnosticsService;
        private readonly IDevicesService devicesService;
        private readonly IDeviceFindingService findingService;
        private readonly ISitesService sitesService;

        /// <summary>
        /// Raised from the finally block in Do, so it also fires when the last upload for a site
        /// failed or threw.
        /// </summary>
        public event EventHandler<SiteSynchronizedEventArgs> UploadSiteSynchronized;
        public event EventHandler<SiteSynchronizedEventArgs> DownloadSiteSynchronized;

        public PhotoSyncService(
            IMvxLog log,
            IQueueItemService<PhotoQueueItem> queueItemService,
            ISettingsService settingsService,
            IPhotosService photosService,
            IDiagnosticsService diagnosticsService,
            IDevicesService devicesService,
            IDeviceFindingService findingService,
            ISitesService sitesService,
            IMvxMainThreadAsyncDispatcher mainThreadDispatcher)
            : base(log, queueItemService, mainThreadDispatcher)
        {
            this.settingsService = settingsService;
            this.photosService = photosService;
            this.diagnosticsService = diagnosticsService;
            this.devicesService = devicesService;
            this.findingService = findingService;
            this.sitesService = sitesService;
        }

        public void UpdatePriorityBySiteId(int siteId, SyncPriority priority)
        {
            // Only items still in Waiting status are reprioritized; items in any other status keep
            // their priority.
            var itemsToPrioritize = QueueItemService.GetByStatus(SyncStatus.Waiting).Where(item => item.SiteId == siteId);
            logger.Info($"Update site {siteId} items priority to {priority}");
            UpdatePriority(itemsToPrioritize, priority);
        }

        public void UpdatePriorityBySiteId(int siteId, SyncAction action, SyncPriority priority)
        {
            // Same as the overload above, but limited to one action, so for example downloads can
            // be raised without touching that site's uploads.
            var itemsToPrioritize = QueueItemService.GetByStatus(SyncStatus.Waiting).Where(item => item.SiteId == siteId && item.Action == action);
            logger.Info($"Update site {siteId} items priority to {priority}");
            UpdatePriority(itemsToPrioritize, priority);
        }

        public void UpdatePriorityByDeviceId(int deviceId, SyncPriority priority)
        {
            var itemsToPrioritize = QueueItemService.GetByStatus(SyncStatus.Waiting).Where(item => item.DeviceId == deviceId);
            logger.Info($"Update device {deviceId} items priority to {priority}");
            UpdatePriority(itemsToPrioritize, priority);
        }

        public bool AnyQueueItemForSite(int siteId, SyncAction action)
        {
            // Checks items in every status, not only waiting ones.
            return QueueItemService.GetAll().Any(item => item.SiteId == siteId && item.Action == action);
        }

        public bool IsPhotoInQueue(int photoId)
        {
            // Only download items count: an upload or delete carrying the same PhotoId does not
            // make this return true.
            return QueueItemService.GetAll().Any(item => item.PhotoId == photoId && item.Action == SyncAction.Download);
        }

        public void Download(int siteId, List<Device> devices)
        {
            // Each device yields up to three download items (device, technical and danger photo);
            // a slot without a server id queues nothing.
            foreach (var device in devices)
            {
                Download(siteId, device);
            }
        }

        public void Download(int siteId, Device device, SyncPhotoType photoType, SyncPriority priority)
        {
            int? photoId;

            // Picks the device's server photo id for the requested slot; Site and Finding types
            // are not device slots and fall to default, which queues nothing.
            switch (photoType)
            {
                case SyncPhotoType.Device:
                    photoId = device.PhotoId;
                    break;
                case SyncPhotoType.Technical:
                    photoId = device.TechnicalPhotoId;
                    break;
                case SyncPhotoType.Danger:
                    photoId = device.ImminentDangerPhotoId;
                    break;
                default:
                    return;
            }

            if (photoId.HasValue)
            {
                Download(photoId.Value, photoType, siteId, deviceId: device.Id, findingId: null, priority: priority);
            }
        }

        public void Download(int siteId, List<DeviceFinding> findings)
        {
            // Every finding is queued at Medium priority; use the single-finding overload to
            // choose another priority.
            foreach (var finding in findings)
            {
                Download(siteId, finding, SyncPriority.Medium);
            }
        }

        public void Download(int siteId, DeviceFinding finding, SyncPriority priority)
        {
            if (finding.PhotoId.HasValue)
            {                
                Download(finding.PhotoId.Value, SyncPhotoType.Finding, siteId, deviceId: null, findingId: finding.Id, priority: priority);
            }
        }

        /// <summary>
        /// webId is the server-side photo id and becomes PhotoId, which DoDownload later passes to
        /// the photos service; a logged-in user is required because its Id is read here.
        /// </summary>
        public void Download(int webId, SyncPhotoType photoType, int siteId, int? deviceId, int? findingId, SyncPriority priority)
        {
            Queue(new PhotoQueueItem
                {
                    Action = SyncAction.Download,
                    Priority = priority,
                    PhotoType = photoType,
                    UserId = settingsService.GetCurrentLoguedUser().Id,
                    SiteId = siteId,
                    PhotoId = webId,
                    FindingId = findingId,
                    DeviceId = deviceId
                });
        }

        public void Delete(Diagnostic diagnostic, bool useGivenDiagnostic = false)
        {
            // With useGivenDiagnostic the caller's object is used and changed but not saved here;
            // otherwise a fresh copy is loaded and only its sync photo properties are written
            // back.
            var diag = useGivenDiagnostic ? diagnostic : diagnosticsService.GetById(diagnostic.Id);
            // Must run before DeleteImage, because it needs the photo id, image name and new flag
            // that DeleteImage clears from the entity.
            Delete(diag.SitePhotoId, diag.LocalImageName, diag.LocalImageIsNew, SyncPhotoType.Site, diag.SiteId);

            diag.DeleteImage();

            if (!useGivenDiagnostic)
                diagnosticsService.UpdateOnly(diag, Diagnostic.SyncPhotoProperties());
        }

        public void Delete(int siteId, List<Device> devices, bool useGivenDevices = false)
        {
            foreach (var device in devices)
            {
                // Each device has three independent photo slots, and each is deleted separately.
                Delete(siteId, device, SyncPhotoType.Device, useGivenDevices);
                Delete(siteId, device, SyncPhotoType.Technical, useGivenDevices);
                Delete(siteId, device, SyncPhotoType.Danger, useGivenDevices);
            }
        }

        public void Delete(int siteId, Device device, SyncPhotoType photoType, bool useGivenDevice = false)
        {
            string name;
            int? photoId;
            bool isNew;
            string[] properties;
            
            // Same rule as for diagnostics: a given device is modified in place but not saved,
            // while a loaded one is saved at the end with only the chosen slot's properties.
            var dev = useGivenDevice ? device : devicesService.GetById(device.Id);

            // For each slot the name, server id and new flag are captured before the matching
            // Delete*Image call clears them, along with the property list that UpdateOnly later
            // writes; Site and Finding types return without changing anything.
            switch (photoType)
            {
                case SyncPhotoType.Device:
                    name = dev.LocalImageName;
                    photoId = dev.PhotoId;
                    isNew = dev.LocalImageIsNew;

                    dev.DeleteImage();

                    properties = Device.LocalPhotoProperties();
                    break;
                case SyncPhotoType.Technical:
                    name = dev.TechnicalImageName;
                    photoId = dev.TechnicalPhotoId;
                    isNew = dev.TechnicalImageIsNew;

                    dev.DeleteTechnicalImage();

                    properties = Device.TechnicalPhotoProperties();
                    break;
                case SyncPhotoType.Danger:
                    name = dev.ImminentDangerImageName;
                    photoId = dev.ImminentDangerPhotoId;
                    isNew = dev.ImminentDangerImageIsNew;

                    dev.DeleteImminentDangerImage();

                    properties = Device.DangerPhotoProperties();
                    break;
                default:
                    return;
            }

            // The deviceId sent to the queue comes from the parameter, which matches dev.Id
            // because dev is either that object or loaded by its id.
            Delete(photoId, name, isNew, photoType, siteId, deviceId: device.Id);

            if (!useGivenDevice)
                devicesService.UpdateOnly(dev, properties);
        }

        /// <summary>
        /// Every finding's image is cleared; the inner delete queues a server delete only for an
        /// image flagged as new.
        /// </summary>
        public void Delete(int siteId, List<DeviceFinding> findings, bool useGivenFindings = false)
        {
            foreach (var finding in findings)
            {
                Delete(siteId, finding, useGivenFindings);
            }
        }

        public void Delete(int siteId, DeviceFinding finding, bool useGivenFinding = false)
        {
            // Same load, capture, clear and save order as the device overload; the finding's id is
            // taken from the copy actually used.
            var find = useGivenFinding ? finding : findingService.GetById(finding.Id);
            Delete(find.PhotoId, find.LocalImageName, find.LocalImageIsNew, SyncPhotoType.Finding, siteId, findingId: find.Id);

            find.DeleteImage();

            if (!useGivenFinding)
                findingService.UpdateOnly(find, DeviceFinding.SyncPhotoProperties());
        }

        public void Upload(Diagnostic diagnostic)
        {
            // Persists the diagnostic's photo fields before queueing, because DoUpload later
            // reloads the diagnostic by site id and updates it from storage.
            diagnosticsService.UpdateOnly(diagnostic, Diagnostic.SyncPhotoProperties());

            // Site photos carry no device or finding id; DoUpload locates the diagnostic through
            // SiteId alone.
            Upload(diagnostic.LocalImageName, SyncPhotoType.Site, diagnostic.SiteId, null, null);
        }

        public void Upload(Device device, Site site, SyncPhotoType photoType)
        {
            string filePath;
            string[] properties;

            // Chooses which local file to send and which properties to save for the slot; Site and
            // Finding types return without saving or queueing.
            switch (photoType)
            {
                case SyncPhotoType.Device:
                    filePath = device.LocalImageName;
                    properties = Device.LocalPhotoProperties();
                    break;
                case SyncPhotoType.Technical:
                    filePath = device.TechnicalImageName;
                    properties = Device.TechnicalPhotoProperties();
                    break;
                case SyncPhotoType.Danger:
                    filePath = device.ImminentDangerImageName;
                    properties = Device.DangerPhotoProperties();
                    break;
                default:
                    return;
            }

            devicesService.UpdateOnly(device, properties);

            Upload(filePath, photoType, site.Id, device.Id, null);
        }

        public void Upload(DeviceFinding finding, Site site)
        {
            // The finding is saved first, so DoUpload can reload it by FindingId once the server
            // id is known.
            findingService.UpdateOnly(finding, DeviceFinding.SyncPhotoProperties());

            // Finding uploads carry both the finding's DeviceId and its own Id.
            Upload(finding.LocalImageName, SyncPhotoType.Finding, site.Id, finding.DeviceId, finding.Id);
        }

        /// <summary>
        /// Upload items are always Medium priority and have no PhotoId; the server id only exists
        /// once PostFile returns in DoUpload.
        /// </summary>
        public void Upload(string filePath, SyncPhotoType photoType, int? siteId, int? deviceId, int? findingId)
        {
            Queue(new PhotoQueueItem
                {
                    Action = SyncAction.Upload,
                    Priority = SyncPriority.Medium,
                    PhotoType = photoType,
                    FilePath = filePath,
                    UserId = settingsService.GetCurrentLoguedUser().Id,
                    SiteId = siteId,
                    FindingId = findingId,
                    DeviceId = deviceId
                });
        }

        public void Dequeue(PhotoQueueItem item)
        {
            // Removes the item by id whatever its status.
            QueueItemService.DeleteById(item.Id);
        }

        public void DequeueForSiteId(int siteId)
        {
            // Waiting downloads and uploads for the site are dropped, but waiting deletes are kept
            // so photos removed locally are still removed on the server.
            var itemsToRemove = QueueItemService.GetAll().Where(item => item.SiteId == siteId && item.Status == SyncStatus.Waiting && item.Action != SyncAction.Delete);

            foreach (var item in itemsToRemove)
            {
                Dequeue(item);
            }
        }

        public void DequeueForSiteId(int siteId, SyncAction syncAction)
        {
            // Unlike the overload above, this also removes waiting Delete items when syncAction is
            // Delete.
            var itemsToRemove = QueueItemService.GetAll().Where(
                item =>
                    item.SiteId == siteId &&
                    item.Status == SyncStatus.Waiting &&
                    item.Action == syncAction);

            foreach (var item in itemsToRemove)
            {
                Dequeue(item);
            }
        }

        protected override bool CustomStartCondition()
        {
            // Only full Internet access allows processing to start; any other NetworkAccess value
            // keeps the queue idle.
            return Connectivity.NetworkAccess == NetworkAccess.Internet;
        }

        protected override async Task<bool> Do(PhotoQueueItem item)
        {
            logger.InfoFormat("Synchronizing photo queue item {0}, Action {1}, Photo type {2}, ImageId {3}", item.Id, item.Action, item.PhotoType, item.PhotoId);
            // Stays false for an action value outside the three cases, so such an item is reported
            // as unsuccessful.
            bool syncSuccess = false;
            try
            {
                switch (item.Action)
                {
                    case SyncAction.Download:
                        syncSuccess = await DoDownload(item);
                        break;
                    case SyncAction.Upload:
                        syncSuccess = await DoUpload(item);
                        break;
                    case SyncAction.Delete:
                        syncSuccess = await DoDelete(item);
                        break;
                }
            }
            finally
            {
                // Runs after success, failure or an exception. The current item is excluded by id
                // because it may still be stored, and other items count in any status. Example:
                // site 5 has two uploads; when the first finishes the second still exists, so no
                // event; when the second finishes nothing else matches, so UploadSiteSynchronized
                // fires. SiteId must be set on upload and download items, as .Value is read.
                var sameItemsInQueue = QueueItemService.GetAll().Where(i => i.Id != item.Id).Any(i => i.SiteId == item.SiteId && i.Action == item.Action);
                if (!sameItemsInQueue)
                {
                    // Delete items never raise a site-synchronized event.
                    if (item.Action == SyncAction.Upload)
                    {
                        await RaiseEventOnUIThread(UploadSiteSynchronized, new SiteSynchronizedEventArgs(item.SiteId.Value));
                    }
                    else if (item.Action == SyncAction.Download)
                    {
                        await RaiseEventOnUIThread(DownloadSiteSynchronized, new SiteSynchronizedEventArgs(item.SiteId.Value));
                    }
                }
            }

            logger.InfoFormat("Synchronizing photo queue item {0}, Success {1}", item.Id, syncSuccess);
            return syncSuccess;
        }

        /// <summary>
        /// A delete can be queued without a server id when the local image's upload was already
        /// under way. By processing time that upload may have stored the id on the entity, so it is
        /// read back from the diagnostic, device or finding for the item's photo type.
        /// </summary>
        private async Task<bool> DoDelete(PhotoQueueItem item)
        {
            if (!item.PhotoId.HasValue)
            {
                switch (item.PhotoType)
                {
                    case SyncPhotoType.Site:
                        item.PhotoId = diagnosticsService.GetBySite(item.SiteId.Value)?.SitePhotoId;
                        break;
                    case SyncPhotoType.Device:
                        item.PhotoId = devicesService.GetById(item.DeviceId.Value)?.PhotoId;
                        break;
                    case SyncPhotoType.Technical:
                        item.PhotoId = devicesService.GetById(item.DeviceId.Value)?.TechnicalPhotoId;
                        break;
                    case SyncPhotoType.Danger:
                        item.PhotoId = devicesService.GetById(item.DeviceId.Value)?.ImminentDangerPhotoId;
                        break;
                    case SyncPhotoType.Finding:
                        item.PhotoId = findingService.GetById(item.FindingId.Value)?.PhotoId;
                        break;
                    default:
                        return false;
                }
                // If no id was ever stored there is nothing to remove on the server, and the item
                // reports failure.
                if (!item.PhotoId.HasValue)
                    return false;
            }

            return await photosService.Delete(item.PhotoId.Value, false);
        }

        private async Task<bool> DoUpload(PhotoQueueItem item)
        {
            // PostFile returns the new server id. The Update*Photo helpers are called without a
            // path, so only the id fields are set and saved, and the entity's local file path is
            // left untouched.
            var idPhoto = await photosService.PostFile(item.FilePath, false);

            switch (item.PhotoType)
            {
                case SyncPhotoType.Site:
                    UpdateDiagnosticPhoto(idPhoto, item);
                    break;
                case SyncPhotoType.Device:
                case SyncPhotoType.Technical:
                case SyncPhotoType.Danger:
                    UpdateDevicePhoto(idPhoto, item);
                    break;

                case SyncPhotoType.Finding:
                    UpdateFindingPhoto(idPhoto, item);
                    break;

                default:
                    return false;
            }

            // Reports success for any recognised photo type once PostFile has returned without
            // throwing.
            return true;
        }

        private async Task<bool> DoDownload(PhotoQueueItem item)
        {
            Site site = sitesService.GetById(item.SiteId.Value);
            // The download is written to a new file path supplied by the site, not over the
            // entity's existing image file.
            var newImageFilePath = site.GetNewImageFilePath();

            // On a failed fetch no entity is changed and the item reports failure.
            if (!await photosService.Get(item.PhotoId.Value, newImageFilePath, false))
            {
                return false;
            }

            switch (item.PhotoType)
            {
                case SyncPhotoType.Site:
                    // With a path given, the helpers store the path together with the server id
                    // and leave isNew false, marking the image as a server copy rather than a new
                    // local image.
                    UpdateDiagnosticPhoto(item.PhotoId, item, newImageFilePath);
                    break;
                case SyncPhotoType.Device:
                case SyncPhotoType.Technical:
                case SyncPhotoType.Danger:
                    UpdateDevicePhoto(item.PhotoId, item, newImageFilePath);
                    break;
                case SyncPhotoType.Finding:
                    UpdateFindingPhoto(item.PhotoId, item, newImageFilePath);
                    break;
                default:
                    return false;
            }

            // Records on the item where the downloaded file was written.
            item.FilePath = newImageFilePath;

            return true;
        }

        private void Download(int siteId, Device device)
        {
            // All three device slots are queued at Medium priority; each is skipped by the public
            // overload if its server id is empty.
            Download(siteId, device, SyncPhotoType.Device, SyncPriority.Medium);
            Download(siteId, device, SyncPhotoType.Technical, SyncPriority.Medium);
            Download(siteId, device, SyncPhotoType.Danger, SyncPriority.Medium);
        }

        /// <summary>
        /// Has two modes: a null or whitespace path sets only the photo id and saves just the id
        /// properties (after an upload), while a real path sets path, id and new flag and saves the
        /// full sync photo properties (after a download).
        /// </summary>
        private void UpdateDiagnosticPhoto(int? photoId, PhotoQueueItem item, string path = null, bool isNew = false)
        {
            var diag = diagnosticsService.GetBySite(item.SiteId.Value);
            string[] properties;

            if (String.IsNullOrWhiteSpace(path))
            {
                diag.SetPhotoId(photoId);
                properties = Diagnostic.PhotoIdProperties(); 
            }
            else
            {
                diag.SetImageFilePath(path, photoId, isNew);
                properties = Diagnostic.SyncPhotoProperties();
            }

            diagnosticsService.UpdateOnly(diag, properties);
        }

        private void UpdateDevicePhoto(int? photoId, PhotoQueueItem item, string path = null, bool isNew = false)
        {
            // DeviceId must be set on the item, and PhotoType chooses which of the device's three
            // slots is updated.
            var device = devicesService.GetById(item.DeviceId.Value);
            string[] properties;

            switch (item.PhotoType)
            {
                case SyncPhotoType.Device:
                    if (String.IsNullOrWhiteSpace(path))
                    {
                        device.SetPhotoId(photoId);
                        // The id-only case builds a one-entry property list from the id property's
                        // name, so UpdateOnly writes just that column.
                        properties = new[] { nameof(device.PhotoId) };
                    }
                    else
                    {
                        device.SetImageFilePath(path, photoId, isNew);
                        properties = Device.LocalPhotoProperties();
                    }
                    break;
                case SyncPhotoType.Technical:
                    if (String.IsNullOrWhiteSpace(path))
                    {
                        device.SetTechnicalPhotoId(photoId);
                        properties = new[] { nameof(device.TechnicalPhotoId) };
                    }
                    else
                    {
                        device.SetTechnicalImageFilePath(path, photoId, isNew);
                        properties = Device.TechnicalPhotoProperties();
                    }
                    break;
                case SyncPhotoType.Danger:
                    if (String.IsNullOrWhiteSpace(path))
                    {
                        device.SetImminentDangerPhotoId(photoId);
                        properties = new[] { nameof(device.ImminentDangerPhotoId) };
                    }
                    else
                    {
                        device.SetImminentDangerImageFilePath(path, photoId, isNew);
                        properties = Device.DangerPhotoProperties();
                    }
                    break;
                default:
                    return;
            }

            devicesService.UpdateOnly(device, properties);
        }

        private void UpdateFindingPhoto(int? photoId, PhotoQueueItem item, string path = null, bool isNew = false)
        {
            // Mirrors UpdateDiagnosticPhoto, but the finding is located by the item's FindingId
            // rather than by site.
            var finding = findingService.GetById(item.FindingId.Value);
            string[] properties;

            if (String.IsNullOrWhiteSpace(path))
            {
                finding.SetPhotoId(photoId);
                properties = DeviceFinding.PhotoIdProperties();
            }
            else
            {
                finding.SetImageFilePath(path, photoId, isNew);
                properties = DeviceFinding.SyncPhotoProperties();
            }

            findingService.UpdateOnly(finding, properties);
        }

        private void UpdatePriority(IEnumerable<PhotoQueueItem> items, SyncPriority priority)
        {
            // The priorities are set on the enumerated items, and the same sequence is then handed
            // to UpdateAll to save them.
            foreach (var item in items)
            {
                item.Priority = priority;
            }

            QueueItemService.UpdateAll(items);
        }

        private void Delete(int? webId, string photoName, bool isNew, SyncPhotoType photoType, int siteId, int? deviceId = null, int? findingId = null)
        {
            // Images not flagged as new produce no queue change at all.
            if (!isNew) return;

            if (!webId.HasValue)
            {
                // Without a server id the photo may still be waiting to upload, so the queue is
                // searched for any item whose FilePath ends with the image name. For example, a
                // name like a.jpg matches a waiting upload whose FilePath ends in /a.jpg, which is
                // removed so nothing is sent or deleted.
                var same_imagen_queue_item = QueueItemService.GetAll().FirstOrDefault(item => item != null && !string.IsNullOrEmpty(item.FilePath) && item.FilePath.EndsWith(photoName));

                // Si esta en la queue y no esta siendo subida, se limpia de la queue 
                if (same_imagen_queue_item != null && SyncStatus.Waiting.Equals(same_imagen_queue_item.Status))
                {
                    Dequeue(same_imagen_queue_item);
                    return;
                }
            }

            // Reached when a server id exists, or when a matching item is found but no longer
            // waiting, or when none is found; a null PhotoId is then resolved later by DoDelete.
            Queue(new PhotoQueueItem
            {
                Action = SyncAction.Delete,
                Priority = SyncPriority.Medium,
                PhotoType = photoType,
                UserId = settingsService.GetCurrentLoguedUser().Id,
                SiteId = siteId,
                PhotoId = webId,
                FindingId = findingId,
                DeviceId = deviceId
            });
        }

    }
}
