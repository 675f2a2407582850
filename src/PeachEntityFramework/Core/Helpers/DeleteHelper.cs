/*
 * Deletes entities one statement at a time, matching every primary key column. All statements run
 * inside one provider.Write callback, and the affected row counts are added up.
 */
using System.Collections.Generic;
using System.Linq;
using Peach.Entity.Framework.Core.Core.Helpers;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Deletes rows by primary key; true when any row was deleted.
    /// </summary>
    internal class DeleteHelper<T> : IDeleteHelper<T>
    {
        readonly MariaDBContextProvider provider;

        internal DeleteHelper(MariaDBContextProvider provider)
        {
            this.provider = provider;
        }

        public bool Remove(IEnumerable<T> items)
        {
            // The entities are listed once, so they are read only once and both the trace and the
            // deletes see the same items.
            var entities = items.ToList();
            provider.Trace(TracedOperations.Delete, TraceTag.Delete, entities);
            var keys = TableManager.EntityTypeInfo<T>().PropertyInformation.Where(p => p.PrimaryKey != null).ToList();
            // Key columns are numbered in key order as @p0, @p1 and so on, joined by AND: with
            // keys A and B this writes [A] = @p0 AND [B] = @p1.
            var sql = $"DELETE FROM {TableManager.EntityTypeInfo<T>().QualifiedTableName} WHERE {string.Join(" AND ", keys.Select((k, i) => $"[{k.Collumn.Name}] = @p{i}"))}";
            var deleted = provider.Write((connection, transaction, command) =>
            {
                int count = 0;
                foreach (var entity in entities)
                {
                    // The key values are given in that same key order, so each value lines up with
                    // its numbered placeholder.
                    using var delete = command(sql, keys.Select(k => k.GetValue(entity)));
                    count += delete.ExecuteNonQuery();
                }
                return count;
            });
            // An empty input, or keys that match no row, gives 0 and so false.
            return deleted > 0;
        }
    }
}
