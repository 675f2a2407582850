/*
 * Keeps a process-wide snapshot list per runtime type, guarded by one lock. AsTracking stores a
 * clone of an entity; Update finds the snapshot with the same primary key, calls FindChanges on it
 * with the new entity and drops it. GetChangedProperties and HasChanges read the changed names the
 * entity reports to pick what an update writes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Peach.Entity.Framework.Core.Core.Helpers;

namespace PeachEntityFramework.Core
{
    class ChangeTracker : IChangeTracker
    {
        /// <summary>
        /// The one lock for every read and write of Cache, a plain Dictionary shared by all
        /// instances.
        /// </summary>
        private static readonly object CacheLock = new object();
        internal static Dictionary<Type, List<EntityTracking>> Cache { get; } = new Dictionary<Type, List<EntityTracking>>();

        internal static void TrackObject(EntityTracking entity)
        {
            // Cloned first, so later edits to the caller's object do not reach the stored
            // snapshot.
            entity = entity.Clone();
            var type = entity.GetType();
            lock (CacheLock)
            {
                if (!Cache.TryGetValue(type, out var list))
                {
                    list = new List<EntityTracking>();
                    Cache[type] = list;
                }

                // A second object with the same key is ignored, so the first snapshot stays until
                // Update removes it.
                if (list.Any(x => x.MatchPrimaryKey(entity)) == false)
                {
                    list.Add(entity);
                }
            }

        }

        public void AsTracking(EntityTracking entity)
        {
            TrackObject(entity);
        }

        public void Update(EntityTracking item)
        {
            var type = item.GetType();

            lock (CacheLock)
            {
                if (Cache.TryGetValue(type, out var list))
                {
                    var match = list.FirstOrDefault(x => x.MatchPrimaryKey(item));
                    if (match != null)
                    {
                        match.FindChanges(item);
                        // With the snapshot removed, a second Update for that key does nothing
                        // until the entity is tracked again.
                        list.Remove(match);
                    }
                }
            }
        }

        public PropertyInfo[] GetChangedProperties(object updated)
        {
            var t = updated.GetType();
            var properties = t.GetProperties().ToList();
            var primaryKey = TableManager.GetPrimaryKey(t);

            if (updated is EntityTracking track)
            {
                var changed = track.GetChangedProperties();
                // An empty change list, like a non-tracking object, keeps every public property.
                if (changed.Length > 0)
                    properties.RemoveAll(x => changed.Contains(x.Name) == false);
            }

            // The key comes first, and only once.
            properties.Remove(primaryKey);
            if (primaryKey != null)
                properties.Insert(0, primaryKey);

            return properties.ToArray();
        }

        public bool HasChanges(object updated)
        {
            if (updated is EntityTracking track)
            {
                var changed = track.GetChangedProperties();
                if (changed.Length > 0)
                    return true;
            }
            return false;
        }
    }
}
