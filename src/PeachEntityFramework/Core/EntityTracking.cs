using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Peach.Entity.Framework.Core.Core.Helpers;
namespace PeachEntityFramework.Core
{
    public class PropertyChangeArg
    {
        /// <summary>
        /// The property which has changed
        /// </summary>
        public string Property { get; set; }

        /// <summary>
        /// the old value before it was changed
        /// </summary>
        public Object OldValue { get; set; }

        /// <summary>
        /// the new value of the property
        /// </summary>
        public object NewValue { get; set; }
    }

    /// <summary>
    /// When tracking is enabled you can mark rows to be updated, or deleted,
    /// calling savechanges will complete the required action.
    /// eg row.tostatus.Delete(); //marks the object for deletion
    /// db.SaveChanges(); //commits deletion
    /// </summary>
    public class EntityTracking
    {
        /// <summary>
        /// When tracking is enabled updates,
        /// This can be used to track changes made to an object and optionaly update them
        /// </summary>
        /// <typeparam name="T">The type of the field</typeparam>
        /// <param name="current">The current field value</param>
        /// <param name="updated">the new </param>
        /// <param name="propertyName">THe name of the property, Optional see CallerMemberNameAttribute</param>
        /// <returns></returns>
        protected bool OnFieldChange<T>(T current, T updated, [CallerMemberName] string propertyName = "")
        {
            // Two nulls count as unchanged, and nothing is recorded.
            if (current == null && updated == null)
            {
                return false;
            }
            if (current is not null && updated is not null)
            {
                // Two non-null values that both equal default(T), such as 0 and 0, count as
                // unchanged.
                if (current!.Equals(default(T)) && updated!.Equals(default(T)))
                {
                    return false;
                }
            }
            // A change from null to a value always counts as an update.
            var update = current == null || !current.Equals(updated);

            // Only a real change is recorded, so setting a property to the value it already has
            // keeps any change recorded earlier for it.
            if (update)
                changeTracking[propertyName] = new PropertyChangeArg
                {
                    Property = propertyName,
                    OldValue = current,
                    NewValue = updated
                };
            return update;
        }

        #region ChangeTracking

        /// <summary>
        /// gets the list of properties that have changed when tracking is enabled;
        /// </summary>
        /// <returns>An array of changed properties</returns>
        internal string[] GetChangedProperties()
        {
            return changeTracking.Select(x => x.Key).ToArray();
        }

        /// <summary>
        /// when tracking is enabled this returns all fields that have been updated.
        /// The name of the changed field and the old value,
        /// </summary>
        /// <returns></returns>
        public PropertyChangeArg[] GetChanges()
        {
            return changeTracking.Select(x => x.Value).ToArray();
        }

        #endregion ChangeTracking

        #region tracking

        /// <summary>
        /// begin tracking by making a snap of frist values
        /// </summary>
        internal Dictionary<string, PropertyChangeArg> changeTracking = new Dictionary<string, PropertyChangeArg>();

        internal EntityTracking Clone()
        {
            // This is a shallow copy, so the clone shares the same changeTracking dictionary as
            // the original.
            return (EntityTracking)MemberwiseClone();
        }

        /// <summary>
        /// Begin tracking all changes agains the database
        /// </summary>
        public void TrackChanges()
        {
            ChangeTracker.TrackObject(this);
        }

        /// <summary>
        /// compartes object with primary key on db
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool MatchPrimaryKey(EntityTracking obj)
        {
            PropertyInfo pk = TableManager.GetPrimaryKey(GetType());
            Object obj1Val = pk.GetValue(this, null);
            Object obj2Val = pk.GetValue(obj, null);

            // The key value on this object must be non-null, or Equals throws. Both objects are
            // read through this object's key property.
            return obj1Val.Equals(obj2Val);
        }
        #endregion tracking

        /// <summary>
        /// This only acts when the primary keys match. Mapped values on item that differ from this
        /// object's values are copied onto it, and item then shares this object's change
        /// dictionary.
        /// </summary>
        internal void FindChanges(EntityTracking item)
        {
            if (MatchPrimaryKey(item))
            {
                foreach (var member in TableManager.GetMappedProperties(item.GetType()))
                {
                    var local = member.GetValue(item);
                    var cache = member.GetValue(this);

                    if (OnFieldChange(cache, local, member.Name))
                    {
                        member.SetValue(this, local, null);
                    }
                    else
                    {
                        // A value equal to the snapshot is no change, whatever the setters recorded.
                        changeTracking.Remove(member.Name);
                    }
                    item.changeTracking = changeTracking;
                }
            }
        }
    }
}
