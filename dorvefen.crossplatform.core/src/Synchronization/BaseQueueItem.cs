/*
 * Base row for sync queue entries, with indexed priority, user, date and status, plus a retry
 * count.
 */
using SQLite;
using System;

namespace dorvefen.crossplatform.core.Synchronization
{
    public class BaseQueueItem : BaseSqlItem
    {
        /// <summary>
        /// New items start with the local current time and Waiting status; TryCount starts at zero.
        /// </summary>
        public BaseQueueItem()
        {
            Date = DateTime.Now;
            Status = SyncStatus.Waiting;
        }
         
        [Indexed]
        public SyncPriority Priority { get; set; }

        [Indexed]
        public int UserId { get; set; }

        [Indexed]
        public DateTime Date { get; set; }

        public int TryCount { get; set; }

        [Indexed]
        public SyncStatus Status { get; set; }
    }
}
