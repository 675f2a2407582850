/*
 * Declares change tracking: it lists an object's changed properties or reports any change, and
 * registers or updates EntityTracking items.
 */
using PeachEntityFramework.Core.Formatters;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    public interface IChangeTracker
    {
        System.Reflection.PropertyInfo[] GetChangedProperties(object updated);
        bool HasChanges(object updated);
        void AsTracking(EntityTracking entity);
        void Update(EntityTracking item);
    }
}
