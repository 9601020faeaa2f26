/*
 * Gives each SQLite-backed service one table of item type T in a database file under the file
 * store's native path, plus locked create, read, update and delete helpers around it. The
 * constructor calls Initialize, which opens a synchronous and an asynchronous connection to the
 * same file and creates the table, so every other member relies on those connections existing.
 * Writes and lookups take the static locker before touching the synchronous connection, and the
 * Async variants only move that locked work onto a pool thread. SQLite errors are passed to
 * Error.Track and turned into a null, false, zero or silent return rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using dorvefen.crossplatform.core;
using dorvefen.crossplatform.core.extensions.Tracking;
using dorvefen.crossplatform.core.Interfaces;
using MvvmCross.Plugin.File;
using SQLite;

namespace dorvefen.services
{
    /// <summary>
    /// An abstract service to handle SQLite database
    /// </summary>
    public abstract class BaseSqlService<T> where T : BaseSqlItem, new()
    {
        /// <summary>
        /// Supplies the native path for DatabaseFileName; only Initialize reads it.
        /// </summary>
        private readonly IMvxFileStore fileStore;

        protected SQLiteConnection Connection { get; private set; }
        protected SQLiteAsyncConnection ConnectionAsync { get; private set; }
        /// <summary>
        /// Each access builds a fresh query over T's table, so subclasses can chain Where clauses
        /// onto it without sharing query state.
        /// </summary>
        protected TableQuery<T> Table => Connection.Table<T>();
        protected AsyncTableQuery<T> AsyncTable => ConnectionAsync.Table<T>();

        /// <summary>
        /// Static to this generic class and shared with its subclasses, so there is one lock per
        /// item type T, not one per database file.
        /// </summary>
        protected static readonly object locker = new object();

        /// <summary>
        /// Database name
        /// </summary>
        public virtual string DatabaseFileName { get; } = "ib2diag.sql";

        /// <summary>
        /// Constructor
        /// </summary>
        protected BaseSqlService(IMvxFileStore fileStore)
        {
            // Must be assigned before Initialize runs, because Initialize reads it to resolve the
            // database path.
            this.fileStore = fileStore;
            Initialize();
        }

        /// <summary>
        /// Initialize connection and create table
        /// </summary>
        public void Initialize()
        {
            var path = fileStore.NativePath(DatabaseFileName);

            // FullMutex serializes calls inside SQLite itself, and the five-minute BusyTimeout
            // makes this connection wait that long on a locked database before failing; the async
            // connection below is opened without setting a timeout.
            Connection = new SQLiteConnection(path,
                SQLiteOpenFlags.FullMutex
                | SQLiteOpenFlags.ReadWrite
                | SQLiteOpenFlags.Create)
            {
                BusyTimeout = new TimeSpan(0, 0, 5, 0)
            };
            ConnectionAsync = new SQLiteAsyncConnection(path,
                SQLiteOpenFlags.FullMutex
                | SQLiteOpenFlags.ReadWrite
                | SQLiteOpenFlags.Create);

            // Runs only after both connections exist; a failure here is tracked but not rethrown,
            // so the service keeps its connections even if the table could not be created.
            CheckTable();
        }

        /// <summary>
        /// Drop Table and close connection
        /// </summary>
        public void ResetAndClose()
        {
            // The table is dropped before the synchronous connection is closed, because DropTable
            // works through that connection.
            DropTable();
            Connection.Close();
            Connection.Dispose();
            ConnectionAsync.CloseAsync();
        }

        private void CheckTable()
        {
            try
            {
                Connection.CreateTable<T>();
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
            }
        }

        private void DropTable()
        {
            try
            {
                Connection.DropTable<T>();
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
            }
        }

        public T GetById(int id)
        {
            try
            {
                lock (locker)
                {
                    // Looks up by primary key; a missing row gives null, and so does a SQLite
                    // error, so callers cannot tell the two apart.
                    return Connection.Find<T>(id);
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return null;
            }
        }

        public Task<bool> InsertAllAsync(IEnumerable<T> items)
        {
            // Runs InsertAll on a pool thread; the shared lock still serializes it against the
            // other writes.
            return Task.Run(() => InsertAll(items));
        }

        public bool InsertAll(IEnumerable<T> items)
        {
            try
            {
                lock (locker)
                {
                    // True only when the inserted row count equals items.Count(); for example 3
                    // items giving 3 inserted rows returns true, and any SQLite error returns
                    // false.
                    return Connection.InsertAll(items) == items.Count();
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return false;
            }
        }

        public void Insert(T item)
        {
            try
            {
                lock (locker)
                {
                    // Errors are tracked and swallowed, so the caller gets no signal that an
                    // insert failed.
                    Connection.Insert(item);
                }
            }
            catch (SQLiteException e)
            {
                Error.Track(Error.Create(e));
            }
        }

        public void Update(T item)
        {
            try
            {
                lock (locker)
                {
                    Connection.Update(item);
                }
            }
            catch (SQLiteException e)
            {
                Error.Track(Error.Create(e));
            }
        }

        public bool UpdateAll(IEnumerable<T> items)
        {
            try
            {
                lock (locker)
                {
                    // A row that no longer exists is not updated, which makes the count fall short
                    // and the result false.
                    return Connection.UpdateAll(items) == items.Count();
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return false;
            }
        }

        public Task<bool> UpdateAllAsync(IEnumerable<T> items)
        {
            return Task.Run(() => UpdateAll(items));
        }

        public void UpdateOnly(T item, params string[] propertyNames)
        {
            // Writes only the named properties of one item, without a transaction; with no names
            // nothing is written.
            Update(new List<T> { item }, true, false, propertyNames);
        }

        public Task UpdateOnlyAsync(IList<T> items, params string[] propertyNames)
        {
            return Task.Run(() => Update(items, true, true, propertyNames));
        }

        public void UpdateExcept(T item, params string[] propertyNames)
        {
            // Writes every public property except the named ones; with no names every public
            // property of T is written.
            Update(new List<T> { item }, false, false, propertyNames);
        }

        public void UpdateExcept(IList<T> items, params string[] propertyNames)
        {
            Update(items, false, true, propertyNames);
        }

        public Task UpdateExceptAsync(IList<T> items, params string[] propertyNames)
        {
            return Task.Run(() => Update(items, false, true, propertyNames));
        }

        /// <summary>
        /// Null or empty lists and empty property selections return before the lock is taken. With
        /// runInTransaction false only the first item is written, which is how the single-item
        /// overloads pass through here. Any exception, not only SQLite ones, is tracked and
        /// swallowed, so a rolled-back batch gives the caller no signal.
        /// </summary>
        private void Update(IList<T> items, bool only, bool runInTransaction, params string[] propertyNames)
        {
            if (items == null || !items.Any())
            {
                return;
            }

            var itemProperties = GetUpdateProperties(only, propertyNames);
            if (!itemProperties.Any())
            {
                return;
            }

            try
            {
                lock (locker)
                {
                    if (runInTransaction)
                    {
                        ExecuteUpdate(items, itemProperties);
                    }
                    else
                    {
                        ExecuteUpdate(items.First(), itemProperties);
                    }
                }
            }
            catch (Exception ex)
            {
                Error.Track(Error.Create(ex));
            }
        }

        private void ExecuteUpdate(IList<T> items, IList<PropertyInfo> itemProperties)
        {
            // Items are written in one transaction, under the lock the caller holds; a failed item
            // rolls it back, so the connection is left with no open transaction.
            Connection.BeginTransaction();
            try
            {
                foreach (var item in items)
                {
                    ExecuteUpdate(item, itemProperties);
                }
                Connection.Commit();
            }
            catch
            {
                Connection.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Builds and runs one parameterized UPDATE per item. Null items and items whose Id is 0 or
        /// less are skipped.
        /// </summary>
        private void ExecuteUpdate(T item, IList<PropertyInfo> itemProperties)
        {
            if (item == null || item.Id <= 0)
            {
                return;
            }

            var columns = new Dictionary<string, object>();
            foreach (var itemProperty in itemProperties)
            {
                var attribute = itemProperty.GetCustomAttribute<ColumnAttribute>();
                // The SQL uses the mapped column name when a ColumnAttribute renames the property,
                // otherwise the property name.
                var name = attribute?.Name ?? itemProperty.Name;
                columns.Add(name, itemProperty.GetValue(item));
            }

            // For properties Name and Status on item 7 this builds "Update <table> SET Name = ? ,
            // Status = ? WHERE Id = 7"; the comma is left out after the last pair, found by
            // comparing each pair with columns.Last().
            var sb = new StringBuilder().AppendFormat("Update {0} SET ", Connection.GetMapping<T>().TableName);
            foreach (var keyValuePair in columns)
            {
                sb.AppendFormat("{0} = ? ", keyValuePair.Key);
                if (!keyValuePair.Equals(columns.Last()))
                {
                    sb.Append(", ");
                }
            }
            sb.AppendFormat("WHERE {0} = {1}", nameof(item.Id), item.Id);

            // Values are bound to the ? markers in the order the loop above walked the same
            // dictionary, so each value lines up with its column.
            Connection.Execute(sb.ToString(), columns.Values.ToArray());
        }

        /// <summary>
        /// Maps the flag and names to properties: only with names keeps the named properties, only
        /// without names gives none, not-only without names gives all public properties of T, and
        /// not-only with names gives all but the named ones. Names are matched case-sensitively
        /// against property names, not column names.
        /// </summary>
        private static List<PropertyInfo> GetUpdateProperties(bool only, params string[] propertyNames)
        {
            var selectedProperties = new List<PropertyInfo>();

            if (only && (propertyNames == null || !propertyNames.Any()))
            {
                return selectedProperties;
            }

            var itemProperties = typeof(T).GetProperties();
            if (!only && (propertyNames == null || !propertyNames.Any()))
            {
                return itemProperties.ToList();
            }

            foreach (var itemProperty in itemProperties)
            {
                if ((propertyNames.Contains(itemProperty.Name) && only)
                    || (!propertyNames.Contains(itemProperty.Name) && !only))
                {
                    selectedProperties.Add(itemProperty);
                }
            }

            return selectedProperties;
        }

        public int DeleteById(int id)
        {
            try
            {
                lock (locker)
                {
                    // Deletes by primary key and returns the number of rows removed, and 0 on a
                    // SQLite error.
                    return Connection.Delete<T>(id);
                }
            }
            catch (SQLiteException ex)
            {
                Error.Track(Error.Create(ex));
                return 0;
            }
        }

        public Task<bool> DeleteAllAsync(IList<T> items)
        {
            // Deletes one item at a time inside a single lock but without a transaction, so items
            // deleted before a failure stay deleted; an empty list returns true.
            return Task.Run(() =>
            {
                lock (locker)
                {
                    var isSuccess = true;
                    var i = 0;
                    // Stops at the first item that does not delete exactly one row or whose
                    // delete throws.
                    while(i < items.Count & isSuccess)
                    {
                        try
                        {
                            isSuccess = Connection.Delete(items[i]) == 1;
                        }
                        catch (SQLiteException ex)
                        {
                            Error.Track(Error.Create(ex));
                            isSuccess = false;
                        }
                        i++;
                    }
                    return isSuccess;
                }
            });
        }
    }
}
