/*
 * Declares the photo synchronization queue, built on the generic sync service. Uploads and
 * downloads of device, finding and diagnostic photos are queued per site with priorities, and
 * items can be dequeued, deleted or checked. Site-level upload and download completion are raised
 * through two events on top of the inherited ones.
 */
using System;
using System.Collections.Generic;
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Sites;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Synchronization.Photo;

namespace dorvefen.crossplatform.core.Interfaces.Images
{
    public interface IPhotoSyncService : ISyncService<PhotoQueueItem>
    {
        event EventHandler<SiteSynchronizedEventArgs> UploadSiteSynchronized;
        event EventHandler<SiteSynchronizedEventArgs> DownloadSiteSynchronized;
        void Dequeue(PhotoQueueItem item);
        void DequeueForSiteId(int siteId);
        void DequeueForSiteId(int siteId, SyncAction syncAction);
        /// <summary>
        /// Every Delete overload has a useGiven flag that defaults to false.
        /// </summary>
        void Delete(Diagnostic diagnostic, bool useGivenDiagnostic = false);
        void Delete(int siteId, Device device, SyncPhotoType photoType, bool useGivenDevice = false); 
        void Delete(int siteId, List<Device> devices, bool useGivenDevices = false);
        void Delete(int siteId, DeviceFinding finding, bool useGivenFinding = false);
        void Delete(int siteId, List<DeviceFinding> findings, bool useGivenFindings = false);
        /// <summary>
        /// Download overloads with an optional priority default to Medium; the list overloads take
        /// no priority at all.
        /// </summary>
        void Download(int siteId, Device device, SyncPhotoType photoType, SyncPriority priority = SyncPriority.Medium);
        void Download(int siteId, List<DeviceFinding> findings);
        void Download(int siteId, DeviceFinding finding, SyncPriority priority = SyncPriority.Medium);
        /// <summary>
        /// Fully explicit overload: the photo's web id and type, the site, optional device and
        /// finding ids, and a required priority.
        /// </summary>
        void Download(int webId, SyncPhotoType photoType, int siteId, int? deviceId, int? findingId, SyncPriority priority);
        void Download(int siteId, List<Device> devices);
        void UpdatePriorityBySiteId(int siteId, SyncPriority priority);
        /// <summary>
        /// Narrows the priority change to one SyncAction; the priority defaults to Medium.
        /// </summary>
        void UpdatePriorityBySiteId(int siteId, SyncAction action, SyncPriority priority = SyncPriority.Medium);
        void UpdatePriorityByDeviceId(int deviceId, SyncPriority priority);
        /// <summary>
        /// Path-based upload where the site, device and finding ids are all nullable.
        /// </summary>
        void Upload(string filePath, SyncPhotoType photoType, int? siteId, int? deviceId, int? findingId);
        void Upload(Diagnostic diagnostic);
        void Upload(Device device, Site site, SyncPhotoType photoType);
        void Upload(DeviceFinding finding, Site site);
        /// <summary>
        /// Answers for a site and action pair, while IsPhotoInQueue answers for a single photo id.
        /// </summary>
        bool AnyQueueItemForSite(int siteId, SyncAction action);
        bool IsPhotoInQueue(int photoId);
    }
}
