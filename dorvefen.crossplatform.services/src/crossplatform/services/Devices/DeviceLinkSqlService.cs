/*
 * Deletes every row of the SQLite table mapped to T whose DeviceId is in a given list. It runs one
 * parameterised DELETE per id inside a single transaction, taken under the locker object from the
 * base class, so subclasses only choose the link type.
 */
using dorvefen.crossplatform.core.Devices;
using dorvefen.crossplatform.core.Interfaces.Devices;
using System.Collections.Generic;
using dorvefen.services;
using MvvmCross.Plugin.File;
using dorvefen.crossplatform.core.extensions.Tracking;
using SQLite;
using System;

namespace dorvefen.crossplatform.services.Devices
{
    public abstract class DeviceLinkSqlService<T> : BaseSqlService<T>, IDeviceLinkSqlService<T>
        where T : BaseDeviceLink, new()
    {
        protected DeviceLinkSqlService(IMvxFileStore fileStore) : base(fileStore)
        {
        }

        public void DeleteByDeviceIds(IEnumerable<int> deviceIds)
        {
            // The statement is built once, with the table name from T's SQLite mapping and each id
            // bound to the ? placeholder; an empty id list deletes nothing and commits an empty
            // transaction.
            string query = $"DELETE FROM {Connection.GetMapping<T>().TableName} WHERE {nameof(BaseDeviceLink.DeviceId)} =?;";

            lock (locker)
            {
                try
                {
                    Connection.BeginTransaction();
                    foreach (int deviceId in deviceIds)
                    {
                        Connection.Execute(query, new object[] { deviceId });
                    }

                    Connection.Commit();
                }
                catch (Exception e)
                {
                    // On failure the transaction is rolled back, so no delete is kept, and the
                    // error is only tracked; the caller gets no exception.
                    Connection.Rollback();
                    Error.Track(Error.Create(e));
                }
            }
        }
    }
}
