/*
 * Turns each LINQ call composed on a query into a new Query<T> that holds this provider and the
 * expression. Running a query goes through the abstract Execute, which a derived provider
 * implements together with the connection, reader and SQL-text members. TypeHelper finds the
 * element type that the non-generic CreateQuery needs in order to pick which Query<T> to build.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// The LINQ side of a database provider: it hands out Query&lt;T&gt; for every composed query and
    /// leaves running them to the provider that derives from it.
    /// </summary>
    public abstract class QueryProvider : IQueryProvider
    {
        /// <summary>
        /// Read by the tables through Query&lt;T&gt;.LazyInsert.
        /// </summary>
        public bool LazyInsert { get; set; }

        IQueryable<TElement> IQueryProvider.CreateQuery<TElement>(Expression expression)
        {
            return new Query<TElement>(this, expression);
        }

        IQueryable IQueryProvider.CreateQuery(Expression expression)
        {
            // For an expression of type IQueryable<Order>, the interface search in GetElementType
            // finds IEnumerable<Order> and yields Order, so a Query<Order> is made.
            var elementType = TypeHelper.GetElementType(expression.Type);
            // Built by reflection because the element type is only known at run time; Query<T>
            // must have a constructor taking the provider and the expression.
            return (IQueryable)Activator.CreateInstance(typeof(Query<>).MakeGenericType(elementType), this, expression);
        }

        TResult IQueryProvider.Execute<TResult>(Expression expression)
        {
            // Execute returns object, so the result is cast to what the caller asked for; a result
            // of another type throws InvalidCastException.
            return (TResult)Execute(expression);
        }

        public abstract object Execute(Expression expression);

        public abstract DbConnection OpenConnection();

        public abstract void CloseConnection(DbConnection dbConnection);

        public abstract DbDataReader ExecuteQuery(string commandText, ReadOnlyCollection<NamedValueExpression> parameters, out DbConnection dbConnection);

        public abstract DbDataReader ExecuteQuery(string commandText, ReadOnlyCollection<NamedValueExpression> parameters);

        public abstract DbDataReader ExecuteQuery(string querry);

        public abstract DbDataReader ExecuteQuery(string querry, int timeout);

        public abstract int ExecuteNonQuery(string querry);

        public abstract System.Data.DataSet ExecuteDataSetQuery(string procSqlText);

        public abstract QueryText GetQueryText(Expression expression);

        public abstract string GetAggerateQueryText(Expression expression, PeachAggerateFunction method);

        internal abstract IEnumerable CompileReader(DbDataReader reader, DbConnection dbConnection, Expression expression);
    }

    internal static class TypeHelper
    {
        /// <summary>
        /// The element type of a sequence type, or the type itself when it is not a sequence.
        /// </summary>
        internal static Type GetElementType(Type seqType)
        {
            // String implements IEnumerable<char>, so without this check it would be taken as a
            // sequence of char.
            if (seqType == typeof(string))
                return seqType;
            if (seqType.IsGenericType && seqType.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return seqType.GenericTypeArguments[0];
            var enumerable = seqType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            // For List<int> or int[], the implemented IEnumerable<int> gives int; a type with no
            // such interface, such as int, comes back unchanged.
            return enumerable?.GenericTypeArguments[0] ?? seqType;
        }

        internal static Type GetSequenceType(Type elementType)
        {
            return typeof(IEnumerable<>).MakeGenericType(elementType);
        }
    }
}
