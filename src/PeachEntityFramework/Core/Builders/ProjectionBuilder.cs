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
        static readonly MethodInfo ReadNestedMethod = typeof(ProjectionBuilder).GetMethod(nameof(ReadNested), BindingFlags.Static | BindingFlags.NonPublic);

        readonly ParameterExpression reader = Expression.Parameter(typeof(DbDataReader), "reader");
        readonly SelectExpression source;
        readonly DBContextProvider provider;
        readonly IQueryFormatter formatter;
        readonly Expression providerExpression;

        ProjectionBuilder(SelectExpression source, DBContextProvider provider, IQueryFormatter formatter, Expression providerExpression)
        {
            this.source = source;
            this.provider = provider;
            this.formatter = formatter;
            this.providerExpression = providerExpression;
        }

        /// <summary>
        /// Gives the lambda (DbDataReader reader) => result. A nested query in the projector is
        /// written by the formatter and run, once for each row, by the provider that
        /// providerExpression reads back.
        /// </summary>
        internal static LambdaExpression Build(DBContextProvider provider, IQueryFormatter formatter, ProjectionExpression projection, Expression providerExpression)
        {
            var builder = new ProjectionBuilder(projection.Source, provider, formatter, providerExpression);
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

        /// <summary>
        /// A nested query, such as the elements of a group: the columns of the current row that it
        /// reads become its parameters.
        /// </summary>
        protected override Expression VisitProjection(ProjectionExpression projection)
        {
            var nested = new ProjectionExpression(OuterParameterizer.Parameterize(projection.Source, source.Alias), projection.Projector, projection.Aggregator);
            var parameters = NamedValueGatherer.Gather(nested.Source);
            var read = GetReader(Build(provider, formatter, nested, providerExpression), nested.Aggregator, true);
            var values = parameters.Select(p => Expression.Convert(Visit(p.Value), typeof(object)));
            var call = Expression.Call(ReadNestedMethod.MakeGenericMethod(nested.Projector.Type), providerExpression, Expression.Constant(formatter.Format(nested.Source)),
                Expression.Constant(parameters.Select(p => p.Name).ToArray()), Expression.NewArrayInit(typeof(object), values), read, Expression.Constant(nested.Aggregator == null));
            return Expression.Convert(call, projection.Type);
        }

        /// <summary>
        /// A column converted to its nullable type is read as that type, so NULL stays null.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression u)
        {
            if (u.NodeType == ExpressionType.Convert && u.Operand is ColumnExpression column && Nullable.GetUnderlyingType(u.Type) == column.Type)
                return VisitColumn(new ColumnExpression(u.Type, column.Alias, column.Name));
            return base.VisitUnary(u);
        }

        /// <summary>
        /// Runs a nested query on a connection of its own, as the outer rows are still being read;
        /// a sequence is read to its end at once.
        /// </summary>
        static object ReadNested<T>(DBContextProvider provider, string commandText, string[] names, object[] values,
            Func<DbDataReader, DbConnection, DbTransaction, ILog, object> read, bool isSequence)
        {
            var result = provider.Execute(provider.OpenConnection(), commandText, names, values, read);
            return isSequence ? ((IEnumerable<T>)result).ToList().AsQueryable() : result;
        }

        class OuterParameterizer : DbExpressionVisitor
        {
            readonly Dictionary<string, NamedValueExpression> values = new Dictionary<string, NamedValueExpression>();
            readonly string outerAlias;

            OuterParameterizer(string outerAlias)
            {
                this.outerAlias = outerAlias;
            }

            internal static SelectExpression Parameterize(SelectExpression select, string outerAlias)
            {
                return (SelectExpression)new OuterParameterizer(outerAlias).Visit(select);
            }

            protected override Expression VisitColumn(ColumnExpression column)
            {
                if (column.Alias != outerAlias)
                    return column;
                if (!values.TryGetValue(column.Name, out var value))
                    values[column.Name] = value = new NamedValueExpression("o" + values.Count, column);
                return value;
            }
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
