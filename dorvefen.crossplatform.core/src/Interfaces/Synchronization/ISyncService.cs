/*
 * Generic sync queue contract for BaseQueueItem types. Items are queued one at a time or as a
 * list, next to Start and ResetAll, and activity is raised through the Synchronizing,
 * Synchronized, Error, Paused and Started events.
 */
using System;
using System.Collections.Generic;
using dorvefen.crossplatform.core.Synchronization;

namespace dorvefen.crossplatform.core.Interfaces.Synchronization
{
    public interface ISyncService<T> : IService where T : BaseQueueItem
    {
        event EventHandler<SyncEventArgs<T>> Synchronizing;
        event EventHandler<SyncEventArgs<T>> Synchronized;
        event EventHandler Paused;
        event EventHandler Started;
        event EventHandler<SyncEventArgs<T>> Error;
        void Start();
        void Queue(T item);
        void Queue(IList<T> items);
        void ResetAll();
    }
}
