/*
 * Event arguments that carry one queue item of type T, which must derive from BaseQueueItem.
 */
using System;

namespace dorvefen.crossplatform.core.Synchronization
{
    public class SyncEventArgs<T> : EventArgs
                where T : BaseQueueItem
    {
        public T QueueItem { get; private set; }

        public SyncEventArgs(T queueItem)
        {
            QueueItem = queueItem;
        }
    }
}
