/*
 * Runs a persisted queue of items one at a time on a background task. Queue stores items and calls
 * Start. The synchronized private Start checks the subclass condition, does nothing while any item
 * is Running, and otherwise picks the best Waiting item, saves it as Running and hands it to Run.
 * Run calls the subclass Do, counts failures through ManageError, deletes the item once it
 * succeeds or reaches the retry limit, then calls Start(true), so the loop continues until no
 * Waiting item is left. Events reach handlers on the main thread through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Synchronization;
using MvvmCross.Base;
using MvvmCross.Logging;
using TrackingError = dorvefen.crossplatform.core.extensions.Tracking.Error;

namespace dorvefen.crossplatform.services.Synchronization
{
    public abstract class BaseSyncService<T> : ISyncService<T> where T : BaseQueueItem
    {
        protected readonly IMvxLog logger;
        protected readonly IQueueItemService<T> QueueItemService;
        private readonly IMvxMainThreadAsyncDispatcher mainThreadDispatcher;

        protected BaseSyncService(IMvxLog log, IQueueItemService<T> queueItemService,
            IMvxMainThreadAsyncDispatcher mainThreadDispatcher)
        {
            logger = log;
            QueueItemService = queueItemService;
            this.mainThreadDispatcher = mainThreadDispatcher;
        }

        /// <summary>
        /// Puts items left Running back to Waiting; otherwise one stale Running item makes every
        /// later Start log "An item is synchronizing" and stop.
        /// </summary>
        public void ResetAll()
        {
            var items = QueueItemService.GetByStatus(SyncStatus.Running);

            foreach (var item in items) item.Status = SyncStatus.Waiting;

            QueueItemService.UpdateAll(items);
        }

        public void Queue(T item)
        {
            QueueItemService.Insert(item);
            Start();
        }

        public void Queue(IList<T> items)
        {
            QueueItemService.InsertAll(items);
            Start();
        }

        public void Start()
        {
            logger.Info("Synchronization started");
            Start(false);

            Started?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Locks on the instance, so a public Start and the Start(true) at the end of Run cannot
        /// both pick an item at the same time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Start(bool fromSyncLoop)
        {
            if (!CustomStartCondition())
            {
                // Paused is raised only when the loop stops after a run, not when a caller's Start
                // is refused.
                if (fromSyncLoop) Paused?.Invoke(this, EventArgs.Empty);
                logger.Info("Synchronization stopped");
            }
            else if (QueueItemService.AnyByStatus(SyncStatus.Running))
            {
                logger.Info("An item is synchronizing");
            }
            else
            {
                var item = QueueItemService.GetBestQueueItem(GetBestQueueItemQuery);
                if (item == null)
                {
                    logger.Info("No more item to synchronized");
                }
                else
                {
                    // Marked and saved, within this synchronized method, before the background run
                    // so a concurrent Start sees an item Synchronizing and does not pick a second
                    // one.
                    item.Status = SyncStatus.Running;
                    QueueItemService.Update(item);
#pragma warning disable 4014
                    // The task is not awaited, so Start returns at once; Run continues the loop
                    // itself by calling Start(true) when it finishes.
                    Task.Run(async () => { await Run(item); });
#pragma warning restore 4014
                }
            }
        }

        private async Task Run(T item)
        {
            await RaiseEventOnUIThread(Synchronizing, new SyncEventArgs<T>(item));

            bool isToDelete;
            try
            {
                var success = await Do(item);
                // ManageError runs only on failure, and its true result means the retry limit was
                // reached.
                var retryLimitReached = !success && await ManageError(item);
                isToDelete = success || retryLimitReached;
                await RaiseEventOnUIThread(Synchronized, new SyncEventArgs<T>(item));
            }
            catch (Exception ex)
            {
                logger.ErrorException("Synchronization run exception", ex);
                TrackingError.Track(TrackingError.Create(ex));
                // When Do throws, Synchronized is not raised; the failure still counts toward the
                // retry limit.
                isToDelete = await ManageError(item);
            }

            if (isToDelete)
            {
                logger.InfoFormat("Deleting queue item {0}", item.Id);
                QueueItemService.DeleteById(item.Id);
            }

            // The loop resumes after every item, so a failed item set back to Waiting can be
            // picked again right away if it still ranks best.
            Start(true);
        }

        private async Task<bool> ManageError(T item)
        {
            // Example: TryCount goes 0→1, then 1→2, and the item is saved as Waiting each time; on
            // the third failure it goes 2→3, which is above 2, so Error is raised and true tells
            // Run to delete the item, which is still marked Running.
            item.TryCount += 1;
            if (item.TryCount > 2)
            {
                await RaiseEventOnUIThread(Error, new SyncEventArgs<T>(item));
                return true;
            }

            item.Status = SyncStatus.Waiting;
            QueueItemService.Update(item);
            return false;
        }

        protected abstract Task<bool> Do(T item);

        protected abstract bool CustomStartCondition();

        /// <summary>
        /// Default order is highest Priority first and oldest Date among equal priorities; the
        /// query it receives already holds only the current user's Waiting items.
        /// </summary>
        protected virtual T GetBestQueueItemQuery(SQLite.TableQuery<T> table)
        {
            return table.OrderByDescending(item => item.Priority)
                .ThenBy(item => item.Date)
                .FirstOrDefault();
        }

        /// <summary>
        /// Awaiting the dispatcher makes Run wait until handlers on the main thread have finished
        /// before it moves on.
        /// </summary>
        protected async Task RaiseEventOnUIThread(EventHandler eventToRaise)
        {
            await mainThreadDispatcher.ExecuteOnMainThreadAsync(() => { eventToRaise?.Invoke(this, EventArgs.Empty); });
        }

        protected async Task RaiseEventOnUIThread<EventType>(EventHandler<EventType> eventToRaise, EventType eventArgs)
            where EventType : EventArgs
        {
            await mainThreadDispatcher.ExecuteOnMainThreadAsync(() => { eventToRaise?.Invoke(this, eventArgs); });
        }

        #region Events

        public event EventHandler<SyncEventArgs<T>> Synchronizing;
        public event EventHandler<SyncEventArgs<T>> Synchronized;
        public event EventHandler Paused;
        public event EventHandler Started;
        public event EventHandler<SyncEventArgs<T>> Error;

        #endregion
    }
}
