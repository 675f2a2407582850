/*
 * Declares entity-set contracts on IView<T>: IEntity<T> adds, removes, validates and updates
 * items, and IRepository<T> adds primary-key lookups.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    public interface IEntity<T> : IView<T>
    {
        T Add(T entity);
        IEnumerable<T> AddRange(IEnumerable<T> items);
        bool Remove(params T[] items);
        bool Remove(IEnumerable<T> items);
        Dictionary<string, string> Validate(T item);
        void Update(params T[] items);
        void Update(IEnumerable<T> items);
    }

    public interface IRepository<T> : IEntity<T>
    {
        /// <summary>
        /// TPrimaryKey is a method type parameter, so each call chooses its key type.
        /// </summary>
        T Get<TPrimaryKey>(TPrimaryKey id);
        T GetIncluding<TPrimaryKey>(TPrimaryKey id, params Expression<Func<T, object>>[] propertySelectors);
    }
}
