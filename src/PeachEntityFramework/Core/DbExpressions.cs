/*
 * Defines the query-tree nodes that sit beside the built-in LINQ nodes. Each node derives from
 * DbExpression, which reports a DbExpressionType member as its NodeType, so a visitor can tell the
 * database nodes apart from ordinary ones. Tables, columns and selects name their source by an
 * alias, and a ProjectionExpression pairs a select with the projector that rebuilds each result.
 * ColumnDeclaration and OrderExpression are plain holders for a select's named columns and sort
 * terms. No member has a setter: values are fixed in the constructors, and sequences are kept as
 * read-only collections.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// One named output column of a select, with the expression it is computed from.
    /// </summary>
    public class ColumnDeclaration
    {
        string name;
        Expression expression;

        /// <summary>
        /// Internal, so only code in this assembly creates declarations.
        /// </summary>
        internal ColumnDeclaration(string name, Expression expression)
        {
            this.name = name;
            this.expression = expression;
        }

        public string Name
        {
            get { return this.name; }
        }

        public Expression Expression
        {
            get { return this.expression; }
        }
    }

    /// <summary>
    /// One sort term of a select: the expression to sort on and its OrderType.
    /// </summary>
    public class OrderExpression
    {
        OrderType orderType;
        Expression expression;

        internal OrderExpression(OrderType orderType, Expression expression)
        {
            this.orderType = orderType;
            this.expression = expression;
        }

        public OrderType OrderType
        {
            get { return this.orderType; }
        }

        public Expression Expression
        {
            get { return this.expression; }
        }
    }

    /// <summary>
    /// The base of the database nodes; their node types are the DbExpressionType members.
    /// </summary>
    public abstract class DbExpression : Expression
    {
        readonly Type type;
        readonly DbExpressionType nodeType;

        /// <summary>
        /// The node type is kept as DbExpressionType and only cast to ExpressionType when read.
        /// </summary>
        protected DbExpression(DbExpressionType nodeType, Type type)
        {
            this.nodeType = nodeType;
            this.type = type;
        }

        /// <summary>
        /// The cast yields ExpressionType values that no built-in node uses; IsDbExpression relies
        /// on them being at or above DbExpressionType.Table.
        /// </summary>
        public override ExpressionType NodeType => (ExpressionType)nodeType;

        /// <summary>
        /// The result type is whatever the caller passed in; it is not derived from the node's
        /// parts.
        /// </summary>
        public override Type Type => type;
    }

    /// <summary>
    /// A table or view of the database; Name is its bracketed, qualified name.
    /// </summary>
    public class TableExpression : DbExpression
    {
        public TableExpression(Type type, string alias, string name) : base(DbExpressionType.Table, type)
        {
            Alias = alias;
            Name = name;
        }

        /// <summary>
        /// The alias that columns of this table carry in their own Alias.
        /// </summary>
        public string Alias { get; }

        public string Name { get; }
    }

    /// <summary>
    /// A column of the source that carries Alias.
    /// </summary>
    public class ColumnExpression : DbExpression
    {
        public ColumnExpression(Type type, string alias, string name) : base(DbExpressionType.Column, type)
        {
            Alias = alias;
            Name = name;
        }

        public string Alias { get; }

        public string Name { get; }
    }

    public class SelectExpression : DbExpression
    {
        /// <summary>
        /// columns must not be null, because ToList is called on it, while orderBy and groupBy may
        /// be null and then become empty collections.
        /// </summary>
        public SelectExpression(Type type, string alias, IEnumerable<ColumnDeclaration> columns, Expression from, Expression where,
            IEnumerable<OrderExpression> orderBy = null, IEnumerable<Expression> groupBy = null, bool isDistinct = false, Expression skip = null, Expression take = null)
            : base(DbExpressionType.Select, type)
        {
            Alias = alias;
            // A sequence that is already a ReadOnlyCollection is kept as is and shared with the
            // caller; any other sequence is copied into a new list.
            Columns = columns as ReadOnlyCollection<ColumnDeclaration> ?? columns.ToList().AsReadOnly();
            From = from;
            Where = where;
            // For example, a null orderBy goes through Array.Empty, so OrderBy is an empty
            // collection with Count 0, never null.
            OrderBy = orderBy as ReadOnlyCollection<OrderExpression> ?? (orderBy ?? Array.Empty<OrderExpression>()).ToList().AsReadOnly();
            GroupBy = groupBy as ReadOnlyCollection<Expression> ?? (groupBy ?? Array.Empty<Expression>()).ToList().AsReadOnly();
            IsDistinct = isDistinct;
            // Skip and Take stay null when not given.
            Skip = skip;
            Take = take;
        }

        public string Alias { get; }
        public ReadOnlyCollection<ColumnDeclaration> Columns { get; }
        public Expression From { get; }
        public Expression Where { get; }
        public ReadOnlyCollection<OrderExpression> OrderBy { get; }
        public ReadOnlyCollection<Expression> GroupBy { get; }
        public bool IsDistinct { get; }
        public Expression Skip { get; }
        public Expression Take { get; }
    }

    /// <summary>
    /// A select with the projector that builds each result from its columns; the aggregator, when
    /// present, turns the whole sequence into one value (First, Count, ...).
    /// </summary>
    public class ProjectionExpression : DbExpression
    {
        /// <summary>
        /// The node's type is the aggregator body's type when there is one, else IEnumerable of the
        /// projector's type: a projector of type Customer gives IEnumerable&lt;Customer&gt;, and an
        /// aggregator whose body returns int gives int.
        /// </summary>
        public ProjectionExpression(SelectExpression source, Expression projector, LambdaExpression aggregator = null)
            : base(DbExpressionType.Projection, aggregator != null ? aggregator.Body.Type : typeof(IEnumerable<>).MakeGenericType(projector.Type))
        {
            Source = source;
            Projector = projector;
            Aggregator = aggregator;
        }

        public SelectExpression Source { get; }
        public Expression Projector { get; }
        public LambdaExpression Aggregator { get; }
    }

    public class JoinExpression : DbExpression
    {
        /// <summary>
        /// Joins Left and Right with the given JoinType on Condition; the result type is supplied
        /// by the caller.
        /// </summary>
        public JoinExpression(Type type, JoinType joinType, Expression left, Expression right, Expression condition) : base(DbExpressionType.Join, type)
        {
            Join = joinType;
            Left = left;
            Right = right;
            Condition = condition;
        }

        public JoinType Join { get; }
        public Expression Left { get; }
        public Expression Right { get; }
        public Expression Condition { get; }
    }

    public class AggregateExpression : DbExpression
    {
        /// <summary>
        /// An aggregate call of the given AggregateType over Argument, with IsDistinct kept as
        /// given.
        /// </summary>
        public AggregateExpression(Type type, AggregateType aggregateType, Expression argument, bool isDistinct) : base(DbExpressionType.Aggregate, type)
        {
            AggregateType = aggregateType;
            Argument = argument;
            IsDistinct = isDistinct;
        }

        public AggregateType AggregateType { get; }
        public Expression Argument { get; }
        public bool IsDistinct { get; }
    }

    /// <summary>
    /// The base of the nodes that hold a whole select inside an expression.
    /// </summary>
    public abstract class SubqueryExpression : DbExpression
    {
        /// <summary>
        /// Stores the select under Select for the derived scalar, exists and in nodes.
        /// </summary>
        protected SubqueryExpression(DbExpressionType nodeType, Type type, SelectExpression select) : base(nodeType, type)
        {
            Select = select;
        }

        public SelectExpression Select { get; }
    }

    public class ScalarExpression : SubqueryExpression
    {
        /// <summary>
        /// Its result type is supplied by the caller, so it can match the single value the select
        /// returns.
        /// </summary>
        public ScalarExpression(Type type, SelectExpression select) : base(DbExpressionType.Scalar, type, select)
        {
        }
    }

    public class ExistsExpression : SubqueryExpression
    {
        /// <summary>
        /// Always typed bool, whatever the select returns.
        /// </summary>
        public ExistsExpression(SelectExpression select) : base(DbExpressionType.Exists, typeof(bool), select)
        {
        }
    }

    /// <summary>
    /// Expression IN (select) or Expression IN (values).
    /// </summary>
    public class InExpression : SubqueryExpression
    {
        /// <summary>
        /// This form leaves Values null.
        /// </summary>
        public InExpression(Expression expression, SelectExpression select) : base(DbExpressionType.In, typeof(bool), select)
        {
            Expression = expression;
        }

        /// <summary>
        /// This form passes a null select, so of Select and Values exactly one is set, and a
        /// visitor can tell the forms apart by which is null; values must not be null.
        /// </summary>
        public InExpression(Expression expression, IEnumerable<Expression> values) : base(DbExpressionType.In, typeof(bool), null)
        {
            Expression = expression;
            Values = values as ReadOnlyCollection<Expression> ?? values.ToList().AsReadOnly();
        }

        public Expression Expression { get; }
        public ReadOnlyCollection<Expression> Values { get; }
    }

    /// <summary>
    /// An aggregate over a group: AggregateRewriter turns it into a column of the select that
    /// carries GroupByAlias, or into the subquery when that select is not found.
    /// </summary>
    public class AggregateSubqueryExpression : DbExpression
    {
        /// <summary>
        /// Takes its type from aggregateAsSubquery, so that argument must not be null and both
        /// forms of the aggregate have the same type.
        /// </summary>
        public AggregateSubqueryExpression(string groupByAlias, Expression aggregateInGroupSelect, ScalarExpression aggregateAsSubquery)
            : base(DbExpressionType.AggregateSubquery, aggregateAsSubquery.Type)
        {
            GroupByAlias = groupByAlias;
            AggregateInGroupSelect = aggregateInGroupSelect;
            AggregateAsSubquery = aggregateAsSubquery;
        }

        public string GroupByAlias { get; }
        public Expression AggregateInGroupSelect { get; }
        public ScalarExpression AggregateAsSubquery { get; }
    }

    /// <summary>
    /// A value sent as the query parameter @Name.
    /// </summary>
    public class NamedValueExpression : DbExpression
    {
        /// <summary>
        /// The node's type is the value's type, so value must not be null.
        /// </summary>
        public NamedValueExpression(string name, Expression value) : base(DbExpressionType.NamedValue, value.Type)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public Expression Value { get; }
    }
}
