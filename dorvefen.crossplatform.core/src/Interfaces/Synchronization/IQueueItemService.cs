/*
 * Generic queue storage over the SQL contract: status queries, fetching every item, and choosing
 * one item through a caller-supplied function over a SQLite TableQuery.
 */
using System.Collections.Generic;
using dorvefen.crossplatform.core.Synchronization;
using SQLite;

namespace dorvefen.crossplatform.core.Interfaces.Synchronization
{
    public interface IQueueItemService<T> : IBaseSqlServiceInterface<T>  
    {
        List<T> GetByStatus(SyncStatus status);
        bool AnyByStatus(SyncStatus status);
        /// <summary>
        /// The caller builds the selection from the TableQuery and returns the chosen item.
        /// </summary>
        T GetBestQueueItem(System.Func<TableQuery<T>, T> query);
        List<T> GetAll();
    }
}
