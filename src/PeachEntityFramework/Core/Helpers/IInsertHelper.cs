/*
 * Declares insert helpers for a BaseTable: AddRange returns entities, while BulkInsert returns a
 * DataTable.
 */
using System.Collections.Generic;
using System.Data;

namespace PeachEntityFramework.Core.Helpers
{
    public interface IInsertHelper<T>
    {
        IEnumerable<T> AddRange(BaseTable<T> table, IEnumerable<T> entities);
        DataTable BulkInsert(BaseTable<T> table, IEnumerable<T> entities);
    }
}
