using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Peach.Entity.Framework.Core.Core;
using Peach.Entity.Framework.Core.Core.Builders;
using PeachEntityFramework.Core.Formatters;

namespace PeachEntityFramework.Core.Builders
{
    /// <summary>
    /// Compiles the projector of a translated query into the code that reads one result from a
    /// data reader, and wraps it in the reader the query hands out.
    /// </summary>
    internal class ProjectionBuilder : DbExpressionVisitor
    {
        static readonly MethodInfo ReadValueMethod = typeof(ProjectionBuilder).GetMethod(nameof(ReadValue), BindingFlags.Static | BindingFlags.NonPublic);

        readonly ParameterExpression reader = Expression.Parameter(typeof(DbDataReader), "reader");
        readonly SelectExpression source;

        ProjectionBuilder(SelectExpression source)
        {
            this.source = source;
        }

        /// <summary>
        /// Gives the lambda (DbDataReader reader) => result. The provider and its formatter are
        /// what a nested query would need; a projector holding one is not supported.
        /// </summary>
        internal static LambdaExpression Build(DBContextProvider provider, IQueryFormatter formatter, ProjectionExpression projection, Expression providerExpression)
        {
            var builder = new ProjectionBuilder(projection.Source);
            var body = builder.Visit(projection.Projector);
            return Expression.Lambda(body, builder.reader);
        }

        /// <summary>
        /// Gives (reader, connection, transaction, log) => result as object: a ProjectionReader over
        /// the rows, or the aggregator's value of it. With releaseConnection the reading closes
        /// the connection when it ends.
        /// </summary>
        internal static Expression<Func<DbDataReader, DbConnection, DbTransaction, ILog, object>> GetReader(LambdaExpression projector, LambdaExpression aggregator, bool releaseConnection)
        {
            var reader = Expression.Parameter(typeof(DbDataReader), "reader");
            var connection = Expression.Parameter(typeof(DbConnection), "connection");
            var transaction = Expression.Parameter(typeof(DbTransaction), "transaction");
            var log = Expression.Parameter(typeof(ILog), "log");
            var elementType = projector.ReturnType;
            var readerType = typeof(ProjectionReader<>).MakeGenericType(elementType);
            Expression body = Expression.New(readerType.GetConstructors()[0], reader,
                releaseConnection ? connection : Expression.Constant(null, typeof(DbConnection)), transaction, log, projector);
            if (aggregator != null)
                body = Expression.Invoke(aggregator, body);
            return Expression.Lambda<Func<DbDataReader, DbConnection, DbTransaction, ILog, object>>(
                Expression.Convert(body, typeof(object)), reader, connection, transaction, log);
        }

        protected override Expression VisitColumn(ColumnExpression column)
        {
            var ordinal = source.Columns.Select(c => c.Name).ToList().IndexOf(column.Name);
            if (column.Alias != source.Alias || ordinal < 0)
                throw new NotSupportedException($"The column '{column.Name}' is not read by the query");
            return Expression.Call(ReadValueMethod.MakeGenericMethod(column.Type), reader, Expression.Constant(ordinal));
        }

        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            throw new NotSupportedException("Reading a nested sequence, such as the elements of a group, is not supported");
        }

        protected override Expression VisitNamedValue(NamedValueExpression value)
        {
            return value.Value;
        }

        /// <summary>
        /// DBNull gives the default; other values are converted to the property's type, enums
        /// through ValueConverter.
        /// </summary>
        static T ReadValue<T>(DbDataReader reader, int ordinal)
        {
            var value = reader.GetValue(ordinal);
            return value is T typed ? typed : (T)ConvertValue(value, typeof(T));
        }

        /// <summary>
        /// A database value as the given property type: DBNull as its default, a Guid from text or
        /// bytes, enums through ValueConverter.
        /// </summary>
        internal static object ConvertValue(object value, Type propertyType)
        {
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (value is DBNull || value == null)
                return DBContextProvider.GetDefault(propertyType);
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(Guid))
                return value is byte[] bytes ? new Guid(bytes) : Guid.Parse(value.ToString());
            return ValueConverter.ChangeType(value, type);
        }
    }
}
