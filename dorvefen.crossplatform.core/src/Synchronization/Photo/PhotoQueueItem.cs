/*
 * Queue row for one photo sync, with indexed optional photo, device, site and finding ids, a file
 * path, the photo type and the action.
 */
using SQLite;
using System;

namespace dorvefen.crossplatform.core.Synchronization.Photo
{
    public class PhotoQueueItem : BaseQueueItem
    {
        [Indexed]
        public int? PhotoId { get; set; }
        [Indexed]
        public int? DeviceId { get; set; }
        public string FilePath { get; set; }
        [Indexed]
        public int? SiteId { get; set; }
        [Indexed]
        public int? FindingId { get; set; }
        public SyncPhotoType PhotoType { get; set; }
        public SyncAction Action { get; set; }
    }
}
