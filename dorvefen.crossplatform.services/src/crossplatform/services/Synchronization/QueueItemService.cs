/*
 * Stores queue items in the SQLite file SyncQueue.db through BaseSqlService and limits every query
 * here to items whose UserId matches the currently logged-in user. GetBestQueueItem narrows the
 * query to Waiting items before passing it to the caller's selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using dorvefen.services;
using MvvmCross.IoC;
using SQLite;
using dorvefen.crossplatform.core.Interfaces.Synchronization;
using dorvefen.crossplatform.core.Synchronization;
using dorvefen.crossplatform.core.Interfaces.Settings;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core;

namespace dorvefen.crossplatform.services.Synchronization
{
    public class QueueItemService<T> : BaseSqlService<T>, IQueueItemService<T> where T : BaseQueueItem, new()
    {
        private readonly ISettingsService settingsService;

        public override string DatabaseFileName => "SyncQueue.db";

        public QueueItemService(IMvxFileStore fileStore, ISettingsService settingsService) : base(fileStore)
        {
            this.settingsService = settingsService;
        }

        public List<T> GetByStatus(SyncStatus status)
        {
            return GetTableByUser().Where(item => status.Equals(item.Status)).ToList();
        }

        public bool AnyByStatus(SyncStatus status)
        {
            return GetTableByUser().Any(item => status.Equals(item.Status));
        }

        /// <summary>
        /// The selector decides the order and which item is returned; if it returns null, no item
        /// is selected.
        /// </summary>
        public T GetBestQueueItem(Func<TableQuery<T>, T> query)
        {
            return query(GetTableByUser().Where(item => SyncStatus.Waiting.Equals(item.Status)));
        }

        public List<T> GetAll()
        {
            return GetTableByUser().ToList();
        }

        private TableQuery<T> GetTableByUser()
        {
            // The user Id is read again on each call, so a different logged-in user gets different
            // results; taking it first also lets the query compare against a plain value.
            var userId = settingsService.GetCurrentLoguedUser().Id;
            return Table.Where(item => item.UserId.Equals(userId));
        }
    }
}
