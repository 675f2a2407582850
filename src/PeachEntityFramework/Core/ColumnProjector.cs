/*
 * Splits a projector into the column list of a new select and a projector that reads those columns
 * under newAlias. The Nominator first marks, bottom up, the nodes that can become columns.
 * ColumnProjector then visits the projector, replacing each marked node with a reference to a
 * declared column, and the unmarked nodes are rebuilt around those references. Each column of an
 * existing alias is declared once, and every declared name is kept unique. Grouping pairs a key
 * with its elements for GroupBy results.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Splits a projector into the columns a new select declares and the projector that reads them
    /// back under the new alias. Columns of other aliases (outer queries) are left as they are.
    /// </summary>
    internal class ColumnProjector : DbExpressionVisitor
    {
        /// <summary>
        /// Keyed by source alias and column name, so a column read twice is declared once and both
        /// reads get the same new column.
        /// </summary>
        readonly Dictionary<(string, string), ColumnExpression> map = new Dictionary<(string, string), ColumnExpression>();
        readonly List<ColumnDeclaration> columns = new List<ColumnDeclaration>();
        readonly HashSet<string> columnNames = new HashSet<string>();
        readonly HashSet<Expression> candidates;
        readonly string[] existingAliases;
        readonly string newAlias;

        ColumnProjector(Expression expression, string newAlias, string[] existingAliases)
        {
            this.newAlias = newAlias;
            this.existingAliases = existingAliases;
            candidates = Nominator.Nominate(expression);
        }

        internal static ProjectedColumns ProjectColumns(Expression expression, string newAlias, params string[] existingAliases)
        {
            var projector = new ColumnProjector(expression, newAlias, existingAliases);
            var expr = projector.Visit(expression);
            return new ProjectedColumns(expr, projector.columns.AsReadOnly());
        }

        protected override Expression Visit(Expression expression)
        {
            // Unmarked nodes are entered. A column inside them, such as one in a nested projection
            // the Nominator skipped, still reaches the overridden VisitColumn through the base
            // dispatch, so it is declared too.
            if (expression == null || !candidates.Contains(expression))
                return base.Visit(expression);

            if (expression is ColumnExpression column)
                return VisitColumn(column);
            // A marked node that is not a plain column, such as an aggregate or a scalar subquery,
            // gets a generated name. With two columns already declared it is c2, or c21 if c2 is
            // taken.
            var columnName = GetUniqueColumnName("c" + columns.Count);
            columns.Add(new ColumnDeclaration(columnName, expression));
            return new ColumnExpression(expression.Type, newAlias, columnName);
        }

        /// <summary>
        /// A column of an existing alias, here or inside a nested projection that refers to the
        /// row outside it, is declared once and read under the new alias.
        /// </summary>
        protected override Expression VisitColumn(ColumnExpression column)
        {
            if (map.TryGetValue((column.Alias, column.Name), out var mapped))
                return mapped;
            // A column of an alias that is not listed as existing belongs to an outer query and
            // keeps referring there.
            if (!existingAliases.Contains(column.Alias))
                return column;
            var name = GetUniqueColumnName(column.Name);
            columns.Add(new ColumnDeclaration(name, column));
            mapped = new ColumnExpression(column.Type, newAlias, name);
            map[(column.Alias, column.Name)] = mapped;
            return mapped;
        }

        string GetUniqueColumnName(string name)
        {
            var baseName = name;
            // Add fails on a name already used, so suffixes are tried from 1: price, then price1,
            // then price2. The set uses the default string comparer, so names are compared
            // case-sensitively.
            for (int suffix = 1; !columnNames.Add(name); suffix++)
                name = baseName + suffix;
            return name;
        }

        /// <summary>
        /// Only database nodes become columns; other nodes are computed while reading, from the
        /// columns inside them. Nested projections are never entered.
        /// </summary>
        class Nominator : DbExpressionVisitor
        {
            readonly HashSet<Expression> candidates = new HashSet<Expression>();
            bool isBlocked;

            internal static HashSet<Expression> Nominate(Expression expression)
            {
                var nominator = new Nominator();
                nominator.Visit(expression);
                return nominator.candidates;
            }

            protected override Expression Visit(Expression expression)
            {
                if (expression != null)
                {
                    // Each node starts unblocked. If a child cannot be a column, isBlocked is set
                    // and this node stays out. The saved flag is or-ed back afterwards, so the
                    // parent is blocked as well.
                    bool saveIsBlocked = isBlocked;
                    isBlocked = false;
                    // Subqueries, projections and aggregates are not entered, so no node inside
                    // them is nominated. The aggregate or subquery itself can still be nominated
                    // as a whole.
                    if (!(expression is SubqueryExpression) && !(expression is ProjectionExpression) && !(expression is AggregateSubqueryExpression) && !(expression is AggregateExpression))
                        base.Visit(expression);
                    if (!isBlocked)
                    {
                        if (CanBeColumn(expression))
                            candidates.Add(expression);
                        else
                            isBlocked = true;
                    }
                    isBlocked |= saveIsBlocked;
                }
                return expression;
            }

            /// <summary>
            /// For p.Price * 2 the column is nominated but the multiply is not, so only price
            /// becomes a column and the multiplication is done while reading.
            /// </summary>
            static bool CanBeColumn(Expression expression)
            {
                switch ((DbExpressionType)expression.NodeType)
                {
                    case DbExpressionType.Column:
                    case DbExpressionType.Scalar:
                    case DbExpressionType.Exists:
                    case DbExpressionType.In:
                    case DbExpressionType.Aggregate:
                    case DbExpressionType.AggregateSubquery:
                        return true;
                    default:
                        return false;
                }
            }
        }
    }

    /// <summary>
    /// The result of a GroupBy without a result selector.
    /// </summary>
    public class Grouping<TKey, TElement> : IGrouping<TKey, TElement>
    {
        public Grouping(TKey key, IEnumerable<TElement> elements)
        {
            Key = key;
            Elements = elements;
        }

        public TKey Key { get; }

        public IEnumerable<TElement> Elements { get; }

        /// <summary>
        /// Each enumeration walks Elements again, exactly as it was passed to the constructor.
        /// </summary>
        public IEnumerator<TElement> GetEnumerator() => Elements.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
