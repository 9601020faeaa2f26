/*
 * Base for stored rows: sqlite-net treats Id as the primary key and assigns it with autoincrement
 * on insert.
 */
using SQLite;

namespace dorvefen.crossplatform.core
{
    public abstract class BaseSqlItem
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
    }
}
