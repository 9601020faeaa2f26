/*
 * Declares the operations of a service over one table of T: setup and teardown, lookup and delete
 * by int id, and insert, update and delete of one item or many, synchronous or async.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace dorvefen.crossplatform.core.Interfaces
{
    /// <summary>
    /// The public API of the services that keep one SQLite table of T (BaseSqlService).
    /// </summary>
    public interface IBaseSqlServiceInterface<T> : IService
    {
        void Initialize();
        void ResetAndClose();
        T GetById(int id);
        void Insert(T item);
        /// <summary>
        /// The many-item inserts and updates answer a bool, while the single-item ones return
        /// nothing.
        /// </summary>
        bool InsertAll(IEnumerable<T> items);
        Task<bool> InsertAllAsync(IEnumerable<T> items);
        void Update(T item);
        bool UpdateAll(IEnumerable<T> items);
        Task<bool> UpdateAllAsync(IEnumerable<T> items);
        void UpdateOnly(T item, params string[] propertyNames);
        Task UpdateOnlyAsync(IList<T> items, params string[] propertyNames);
        void UpdateExcept(T item, params string[] propertyNames);
        void UpdateExcept(IList<T> items, params string[] propertyNames);
        Task UpdateExceptAsync(IList<T> items, params string[] propertyNames);
        int DeleteById(int id);
        Task<bool> DeleteAllAsync(IList<T> items);
    }
}
