/*
 * Adds SetIsolationLevel to IQueryable<T>; it runs nothing and only wraps the query's expression
 * in a call to itself, with the level as a constant.
 */
using System.Data;
using System.Linq.Expressions;
using System.Reflection;
using PeachEntityFramework.Core;

namespace System.Linq
{
    public static class QueryableIsolationExtensions
    {
        /// <summary>
        /// The open generic method, closed over T on each call.
        /// </summary>
        internal static readonly MethodInfo SetIsolationLevelMethod = typeof(QueryableIsolationExtensions).GetMethod(nameof(SetIsolationLevel))!;

        public static IQueryable<T> SetIsolationLevel<T>(
            this IQueryable<T> source,
            IsolationLevel level = IsolationLevel.ReadCommitted)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            return source.Provider.CreateQuery<T>(
                Expression.Call(
                    null,
                    SetIsolationLevelMethod.MakeGenericMethod(typeof(T)),
                    source.Expression,
                    Expression.Constant(level)
                )
            );
        }
    }
}
