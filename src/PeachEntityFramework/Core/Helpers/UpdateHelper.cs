/*
 * Writes one UPDATE per entity that sets the chosen columns and matches on the primary key. Every
 * path ends in Write. Update takes the changes a tracked entity recorded, UpdatePartial takes the
 * names given, and EndUpdate compares values with the snapshots BeginUpdate took. A null name list
 * means every column that is neither key nor identity. BeginUpdate keeps its entities and
 * snapshots in fields, so EndUpdate works on the entities of the latest BeginUpdate.
 */
using System.Collections.Generic;
using System.Linq;
using Peach.Entity.Framework.Core.Core.Helpers;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Updates rows by primary key: whole rows, the changes an EntityTracking entity recorded, the
    /// named columns, or what changed between BeginUpdate and EndUpdate.
    /// </summary>
    internal class UpdateHelper<T> : IUpdateHelper<T>
    {
        readonly MariaDBContextProvider provider;
        readonly IChangeTracker tracker = new ChangeTracker();
        T[] begun = Array.Empty<T>();
        /// <summary>
        /// One array per begun entity, holding property values in Properties order. EndUpdate
        /// compares them by index, so that order must not change between the two calls.
        /// </summary>
        object[][] snapshots = Array.Empty<object[]>();

        internal UpdateHelper(MariaDBContextProvider provider)
        {
            this.provider = provider;
        }

        static List<PeachClassProperty> Properties => TableManager.EntityTypeInfo<T>().PropertyInformation;

        public void Update(params T[] entities)
        {
            Write(entities.Select(e => (e, ChangedProperties(e))).ToList());
        }

        /// <summary>
        /// The changes of a tracked entity, compared with its snapshot when TrackChanges took one;
        /// null, meaning every column, when none are recorded.
        /// </summary>
        string[] ChangedProperties(T entity)
        {
            if (entity is EntityTracking tracked)
            {
                tracker.Update(tracked);
                if (tracker.HasChanges(tracked))
                    return tracker.GetChangedProperties(tracked).Select(p => p.Name).ToArray();
            }
            return null;
        }

        public void UpdatePartial(T[] entities, string[] properties)
        {
            Write(entities.Select(e => (e, properties)).ToList());
        }

        public IUpdateHelper<T> BeginUpdate(params T[] entities)
        {
            begun = entities;
            snapshots = entities.Select(e => Properties.Select(p => p.GetValue(e)).ToArray()).ToArray();
            return this;
        }

        public void EndUpdate()
        {
            // Values are compared with object.Equals on the boxed values. Entities with no changed
            // property are left out, so they send no statement.
            var updates = begun.Select((e, i) => (e, Properties.Where((p, j) => !Equals(snapshots[i][j], p.GetValue(e))).Select(p => p.Name).ToArray()))
                .Where(u => u.Item2.Length > 0).ToList();
            Write(updates);
        }

        void Write(List<(T entity, string[] properties)> updates)
        {
            var entities = updates.Select(u => u.entity).ToList();
            provider.Trace(TracedOperations.Update, TraceTag.Update, entities);
            var tableName = TableManager.EntityTypeInfo<T>().QualifiedTableName;
            var keys = Properties.Where(p => p.PrimaryKey != null).ToList();
            provider.Write((connection, transaction, command) =>
            {
                foreach (var (entity, names) in updates)
                {
                    // Key and identity columns are never set; with no column left, the entity is
                    // skipped without a statement.
                    var columns = Properties.Where(p => p.PrimaryKey == null && p.Identity == null && (names == null || names.Contains(p.Name))).ToList();
                    if (columns.Count == 0)
                        continue;
                    var set = string.Join(", ", columns.Select((p, i) => $"[{p.Collumn.Name}] = @p{i}"));
                    // SET takes @p0 to @p(n-1) and WHERE goes on from @pn: with columns A and B
                    // and key Id this writes SET [A] = @p0, [B] = @p1 WHERE [Id] = @p2, and the
                    // values are passed as columns then keys to match.
                    var where = string.Join(" AND ", keys.Select((k, i) => $"[{k.Collumn.Name}] = @p{columns.Count + i}"));
                    using var update = command($"UPDATE {tableName} SET {set} WHERE {where}", columns.Concat(keys).Select(p => p.GetValue(entity)));
                    update.ExecuteNonQuery();
                }
                return updates.Count;
            });
            // The post-update trace runs only when a log is set and enables it for this entity
            // type.
            if (provider.Log != null && provider.Log.IsPostUpdateTraceEnabled<T>())
                provider.Trace(TracedOperations.Update, TraceTag.PostUpdate, entities);
        }
    }
}
