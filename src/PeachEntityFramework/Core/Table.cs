using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.ContextGenerator.Core.Attributes;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// A table of a context, made by InitializeTable; it reads through the query engine and
    /// writes through the provider's helpers.
    /// </summary>
    public class Table<T> : BaseTable<T>, IRepository<T>
    {
        public Table(DBContextProvider provider) : base(provider)
        {
        }

        public Table(DBContextProvider provider, Expression expression) : base(provider, expression)
        {
        }

        /// <summary>
        /// The entity whose primary key equals id, or the default when none does.
        /// </summary>
        public T Get<TPrimaryKey>(TPrimaryKey id)
        {
            var entity = Expression.Parameter(typeof(T), "x");
            var key = TableManager.GetPrimaryKey<T>();
            var predicate = Expression.Lambda<Func<T, bool>>(
                Expression.Equal(Expression.Property(entity, key), Expression.Constant(id, typeof(TPrimaryKey)).ConvertTo(key.PropertyType)), entity);
            return this.Where(predicate).FirstOrDefault();
        }

        /// <summary>
        /// Get, with each selected [ChildField] property loaded: the rows of its entity type whose
        /// child field equals the entity's parent field, all of them for a list, the first for a
        /// single object.
        /// </summary>
        public T GetIncluding<TPrimaryKey>(TPrimaryKey id, params Expression<Func<T, object>>[] propertySelectors)
        {
            var result = Get(id);
            if (result == null)
                return result;
            var children = typeof(T).GetChildren().ToList();
            foreach (var name in propertySelectors.SelectMany(GetMemberNames))
            {
                var property = children.FirstOrDefault(p => p.Name == name);
                if (property == null)
                    continue;
                var link = property.GetCustomAttribute<ChildFieldAttribute>();
                bool isList = property.PropertyType != typeof(string) && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
                var childType = isList ? TypeHelper.GetElementType(property.PropertyType) : property.PropertyType;
                var parent = typeof(T).GetProperty(link.ParentFieldName);

                var child = Expression.Parameter(childType, "c");
                var childField = Expression.Property(child, link.ChildFieldName);
                var predicate = Expression.Lambda(Expression.Equal(childField, Expression.Constant(parent.GetValue(result), parent.PropertyType).ConvertTo(childField.Type)), child);
                var source = (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(childType), Provider);
                var rows = source.Provider.CreateQuery(Expression.Call(typeof(Queryable), "Where", new[] { childType }, source.Expression, Expression.Quote(predicate)));

                if (isList)
                {
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(childType));
                    foreach (var row in rows)
                        list.Add(row);
                    property.SetValue(result, list);
                }
                else
                {
                    property.SetValue(result, ((IEnumerable)rows).Cast<object>().FirstOrDefault());
                }
            }
            return result;
        }
    }

    internal static class ExpressionConversions
    {
        /// <summary>
        /// The expression as the given type, so that a key of int compares with a column of int?.
        /// </summary>
        internal static Expression ConvertTo(this Expression expression, Type type)
        {
            return expression.Type == type ? expression : Expression.Convert(expression, type);
        }
    }
}
