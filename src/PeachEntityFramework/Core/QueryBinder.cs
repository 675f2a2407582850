/*
 * Translates a LINQ expression tree into a tree of selects, each paired with a projector that
 * rebuilds results from the select's columns. VisitMethodCall hands each Queryable or Enumerable
 * operator to a Bind method. That method visits its source into a projection, records in map that
 * the lambda's parameters stand for the source's projector, and visits the lambda bodies so
 * parameters and member reads on them turn into column expressions. Each bind wraps its source in
 * a new select with a fresh alias from NextAlias and columns laid out by ColumnProjector. At the
 * root, aggregates, First, Any, All and Contains are read back through an aggregator lambda over
 * the rows; nested, they become scalar, EXISTS or IN expressions, and groupByMap and
 * currentGroupElement let aggregates over a group become columns of the group's select.
 */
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
    /// Binds the LINQ operators of a query to selects over the mapped tables. Each operator wraps
    /// its source in a new select; the later phases merge the selects again.
    /// </summary>
    internal class QueryBinder : DbExpressionVisitor
    {
        /// <summary>
        /// Stands in for each lambda parameter the expression its values come from, usually the
        /// projector of the source being bound; entries are overwritten by later binds and never
        /// removed.
        /// </summary>
        readonly Dictionary<ParameterExpression, Expression> map = new Dictionary<ParameterExpression, Expression>();
        /// <summary>
        /// Ties the element subquery of a grouping, and the same elements as read back through the
        /// group select, to the group select's alias and element; BindAggregate looks up its
        /// source's projection here.
        /// </summary>
        readonly Dictionary<Expression, GroupByInfo> groupByMap = new Dictionary<Expression, GroupByInfo>();
        /// <summary>
        /// The top node after Convert wrappers are stripped; a call that is this very node is bound
        /// as the root, so its single result is read back by an aggregator instead of becoming a
        /// subquery.
        /// </summary>
        readonly Expression root;
        /// <summary>
        /// ThenBy clauses met on the way down to their OrderBy. The outermost call is visited
        /// first, so OrderBy(a).ThenBy(b).ThenBy(c) adds c, then b; BindOrderBy reads the list
        /// backwards to get a, b, c. Each entry holds the unbound lambda as its expression.
        /// </summary>
        List<OrderExpression> thenBys;
        /// <summary>
        /// The element subquery of the group whose result selector is being bound; an aggregate
        /// directly over it is returned as a bare aggregate and ends up a column of the group
        /// select.
        /// </summary>
        Expression currentGroupElement;
        /// <summary>
        /// Counter behind NextAlias; it only grows during one bind, so the aliases t0, t1, t2 and
        /// so on are all distinct.
        /// </summary>
        int aliasCount;

        QueryBinder(Expression root)
        {
            this.root = root;
        }

        internal static Expression Bind(QueryProvider provider, Expression expression)
        {
            // A lambda body may come as a conversion to the declared result type.
            while (expression.NodeType == ExpressionType.Convert)
                expression = ((UnaryExpression)expression).Operand;
            // The binder keeps the stripped node as root, so the == test in VisitMethodCall
            // matches the call the visit starts from.
            return new QueryBinder(expression).Visit(expression);
        }

        string NextAlias() => "t" + aliasCount++;

        static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        /// <summary>
        /// Queryable operators pass their lambdas quoted and Enumerable ones pass them bare; a
        /// lambda may also arrive as the value of a constant, and any other shape fails the cast.
        /// </summary>
        static LambdaExpression GetLambda(Expression e)
        {
            e = StripQuotes(e);
            return e as LambdaExpression ?? (LambdaExpression)((ConstantExpression)e).Value;
        }

        protected override Expression VisitMethodCall(MethodCallExpression m)
        {
            var declaringType = m.Method.DeclaringType;
            if (declaringType == typeof(Queryable) || declaringType == typeof(Enumerable))
            {
                var args = m.Arguments;
                // Only the outermost call is the root; nested aggregates, First, Any and Contains
                // are bound as parts of the enclosing select.
                bool isRoot = m == root;
                switch (m.Method.Name)
                {
                    case "Where":
                        return BindWhere(m.Type, args[0], GetLambda(args[1]));
                    case "Select":
                        // The Select overload whose lambda also takes the index has two
                        // parameters; like each overload rejected below, it falls through the
                        // break to the NotSupportedException.
                        if (GetLambda(args[1]).Parameters.Count == 1)
                            return BindSelect(m.Type, args[0], GetLambda(args[1]));
                        break;
                    case "OrderBy":
                        return BindOrderBy(m.Type, args[0], GetLambda(args[1]), OrderType.Ascending);
                    case "OrderByDescending":
                        return BindOrderBy(m.Type, args[0], GetLambda(args[1]), OrderType.Descending);
                    case "ThenBy":
                        return BindThenBy(args[0], GetLambda(args[1]), OrderType.Ascending);
                    case "ThenByDescending":
                        return BindThenBy(args[0], GetLambda(args[1]), OrderType.Descending);
                    case "Join":
                    case "GroupJoin":
                        // Only the five-argument overloads, without an equality comparer, are
                        // bound.
                        if (args.Count == 5)
                            return BindJoin(m.Type, args[0], args[1], GetLambda(args[2]), GetLambda(args[3]), GetLambda(args[4]), m.Method.Name == "GroupJoin");
                        break;
                    case "SelectMany":
                        // Only overloads whose collection selector takes just the element are
                        // bound, with or without a result selector.
                        if (GetLambda(args[1]).Parameters.Count == 1 && args.Count <= 3)
                            return BindSelectMany(m.Type, args[0], GetLambda(args[1]), args.Count == 3 ? GetLambda(args[2]) : null);
                        break;
                    case "GroupBy":
                        if (args.Count == 2)
                            return BindGroupBy(args[0], GetLambda(args[1]), null, null);
                        // With three arguments the third lambda is an element selector when it
                        // takes one parameter and a result selector when it takes two, the key and
                        // the elements.
                        if (args.Count == 3)
                        {
                            var lambda = GetLambda(args[2]);
                            return lambda.Parameters.Count == 1
                                ? BindGroupBy(args[0], GetLambda(args[1]), lambda, null)
                                : BindGroupBy(args[0], GetLambda(args[1]), null, lambda);
                        }
                        if (args.Count == 4)
                            return BindGroupBy(args[0], GetLambda(args[1]), GetLambda(args[2]), GetLambda(args[3]));
                        break;
                    case "Count":
                    case "LongCount":
                    case "Min":
                    case "Max":
                    case "Sum":
                    case "Average":
                        // One argument aggregates the sequence itself; a second is a selector, or
                        // a predicate for Count and LongCount.
                        if (args.Count == 1)
                            return BindAggregate(args[0], m.Method, null, isRoot);
                        if (args.Count == 2)
                            return BindAggregate(args[0], m.Method, GetLambda(args[1]), isRoot);
                        break;
                    case "Distinct":
                        if (args.Count == 1)
                            return BindDistinct(m.Type, args[0]);
                        break;
                    case "Skip":
                        // Skip and Take pass their count expression unchanged; BindSkipTake visits
                        // it.
                        return BindSkipTake(m.Type, args[0], args[1], null);
                    case "Take":
                        return BindSkipTake(m.Type, args[0], null, args[1]);
                    case "First":
                    case "FirstOrDefault":
                    case "Single":
                    case "SingleOrDefault":
                        if (args.Count <= 2)
                            return BindFirst(args[0], args.Count == 2 ? GetLambda(args[1]) : null, m.Method, isRoot);
                        break;
                    case "Any":
                    case "All":
                        if (args.Count <= 2)
                            return BindAnyAll(args[0], m.Method, args.Count == 2 ? GetLambda(args[1]) : null, isRoot);
                        break;
                    case "Contains":
                        if (args.Count == 2)
                            return BindContains(args[0], args[1], isRoot);
                        break;
                }
                // Reached for every other Queryable or Enumerable operator and for each overload
                // rejected above.
                throw new NotSupportedException($"The query operator '{m.Method.Name}' is not supported");
            }
            // An instance Contains on a constant collection, such as a local list, becomes an IN
            // over its values; strings are excluded so string.Contains is not taken for it.
            if (m.Object != null && m.Method.Name == "Contains" && m.Arguments.Count == 1 && m.Object.NodeType == ExpressionType.Constant
                && m.Object.Type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(m.Object.Type))
            {
                // list.Contains(x) on a local list
                return BindContains(m.Object, m.Arguments[0], m == root);
            }
            return base.VisitMethodCall(m);
        }

        ProjectionExpression VisitSequence(Expression source)
        {
            return ConvertToSequence(Visit(source));
        }

        /// <summary>
        /// A grouping built by BindGroupBy is a New of Grouping whose second argument is the
        /// projection of its elements, so using a group as a sequence reads those elements.
        /// </summary>
        static ProjectionExpression ConvertToSequence(Expression expr)
        {
            switch (expr)
            {
                case ProjectionExpression projection:
                    return projection;
                case NewExpression nex when nex.Type.IsGenericType && nex.Type.GetGenericTypeDefinition() == typeof(Grouping<,>):
                    return (ProjectionExpression)nex.Arguments[1];
                default:
                    throw new NotSupportedException($"The expression of type '{expr.Type}' is not a sequence");
            }
        }

        /// <summary>
        /// Example: source t1 with projector new Customer { Name = t1.Name } and Where(c =&gt;
        /// c.Name == x); c maps to the projector, c.Name resolves to t1.Name, and the result is
        /// select t2 over t1 with that WHERE and the projector re-read from t2's columns.
        /// </summary>
        Expression BindWhere(Type resultType, Expression source, LambdaExpression predicate)
        {
            var projection = VisitSequence(source);
            map[predicate.Parameters[0]] = projection.Projector;
            var where = Visit(predicate.Body);
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, projection.Source, where), pc.Projector);
        }

        /// <summary>
        /// Unlike BindWhere, the new select's columns are laid out from the selector body rather
        /// than from the source projector.
        /// </summary>
        Expression BindSelect(Type resultType, Expression source, LambdaExpression selector)
        {
            var projection = VisitSequence(source);
            map[selector.Parameters[0]] = projection.Projector;
            var expression = Visit(selector.Body);
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(expression, alias, projection.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, projection.Source, null), pc.Projector);
        }

        /// <summary>
        /// An inner join; in a GroupJoin the inner rows of each outer row are a nested sequence,
        /// correlated to the outer row by the keys.
        /// </summary>
        Expression BindJoin(Type resultType, Expression outerSource, Expression innerSource, LambdaExpression outerKey, LambdaExpression innerKey, LambdaExpression resultSelector, bool isGroupJoin)
        {
            // Both sides are visited before any lambda, and each key lambda is bound against its
            // own side's projector; the result selector's first parameter always stands for the
            // outer row.
            var outerProjection = VisitSequence(outerSource);
            var innerProjection = VisitSequence(innerSource);
            map[outerKey.Parameters[0]] = outerProjection.Projector;
            var outerKeyExpr = Visit(outerKey.Body);
            map[innerKey.Parameters[0]] = innerProjection.Projector;
            var innerKeyExpr = Visit(innerKey.Body);
            map[resultSelector.Parameters[0]] = outerProjection.Projector;
            if (isGroupJoin)
            {
                // For GroupJoin the result selector's second parameter is a nested select over the
                // inner source filtered by innerKey = outerKey, correlated to each outer row, and
                // the outer select has no join.
                var groupAlias = NextAlias();
                var groupPC = ColumnProjector.ProjectColumns(innerProjection.Projector, groupAlias, innerProjection.Source.Alias);
                map[resultSelector.Parameters[1]] = new ProjectionExpression(new SelectExpression(innerSource.Type, groupAlias, groupPC.Columns, innerProjection.Source,
                    Expression.Equal(innerKeyExpr, outerKeyExpr)), groupPC.Projector);
                var groupResult = Visit(resultSelector.Body);
                var groupJoinAlias = NextAlias();
                var groupJoinPC = ColumnProjector.ProjectColumns(groupResult, groupJoinAlias, outerProjection.Source.Alias);
                return new ProjectionExpression(new SelectExpression(resultType, groupJoinAlias, groupJoinPC.Columns, outerProjection.Source, null), groupJoinPC.Projector);
            }
            // For Join the inner projector stands for the second parameter, and both sources meet
            // in an inner join on outerKey = innerKey; result columns may come from either alias.
            map[resultSelector.Parameters[1]] = innerProjection.Projector;
            var resultExpr = Visit(resultSelector.Body);
            var join = new JoinExpression(resultType, JoinType.InnerJoin, outerProjection.Source, innerProjection.Source, Expression.Equal(outerKeyExpr, innerKeyExpr));
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(resultExpr, alias, outerProjection.Source.Alias, innerProjection.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, join, null), pc.Projector);
        }

        /// <summary>
        /// A cross join; a collection read through DefaultIfEmpty is a left outer join. MariaDB has no
        /// CROSS APPLY, so a collection that depends on the outer row through its Where is joined on that
        /// condition.
        /// </summary>
        Expression BindSelectMany(Type resultType, Expression source, LambdaExpression collectionSelector, LambdaExpression resultSelector)
        {
            var projection = VisitSequence(source);
            map[collectionSelector.Parameters[0]] = projection.Projector;
            var collectionExpr = collectionSelector.Body;
            // A collection of the form x.DefaultIfEmpty() marks a left outer join; the call is
            // stripped and its argument is bound as the collection.
            bool isOuter = collectionExpr is MethodCallExpression { Method.Name: "DefaultIfEmpty", Arguments.Count: 1 };
            if (isOuter)
                collectionExpr = ((MethodCallExpression)collectionExpr).Arguments[0];
            var collection = VisitSequence(collectionExpr);
            var right = collection.Source;
            Expression condition = null;
            // A collection whose select reads the outer alias is correlated. Its WHERE is split at
            // each AND: terms reading the outer alias move into the join condition, with the inner
            // columns they read mapped through the right select's columns, and the others stay its
            // WHERE.
            if (AliasReferenceFinder.Refers(right, projection.Source.Alias))
            {
                right = (SelectExpression)RedundantSubqueryRemover.Remove(right);
                var terms = SplitAnd(right.Where).ToLookup(t => AliasReferenceFinder.Refers(t, projection.Source.Alias));
                var mapper = new SourceColumnMapper(right);
                condition = AndAll(terms[true].Select(mapper.Map));
                right = new SelectExpression(right.Type, right.Alias, mapper.Columns, right.From, AndAll(terms[false]),
                    right.OrderBy, right.GroupBy, right.IsDistinct, right.Skip, right.Take);
                // If the collection still reads the outer row after the split, or has a LIMIT,
                // OFFSET, DISTINCT or GROUP BY that the moved terms were applied before, it cannot
                // be joined and binding fails.
                if (right.Skip != null || right.Take != null || right.IsDistinct || right.GroupBy.Count > 0 || AliasReferenceFinder.Refers(right, projection.Source.Alias))
                    throw new NotSupportedException("A SelectMany whose collection depends on the outer row other than through its Where (CROSS APPLY) is not supported");
            }
            // Join kind: DefaultIfEmpty gives a left outer join on the moved terms, or on true
            // when there are none; otherwise moved terms give an inner join, and no terms give a
            // cross join without a condition.
            var join = new JoinExpression(resultType, isOuter ? JoinType.LeftOuter : condition != null ? JoinType.InnerJoin : JoinType.CrossJoin,
                projection.Source, right, isOuter ? condition ?? Expression.Constant(true) : condition);
            // Without a result selector each result is the collection's element.
            var resultExpr = collection.Projector;
            if (resultSelector != null)
            {
                map[resultSelector.Parameters[0]] = projection.Projector;
                map[resultSelector.Parameters[1]] = collection.Projector;
                resultExpr = Visit(resultSelector.Body);
            }
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(resultExpr, alias, projection.Source.Alias, collection.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, join, null), pc.Projector);
        }

        /// <summary>
        /// Folds terms left to right with AND: [a, b, c] gives (a AND b) AND c, and no terms give
        /// null.
        /// </summary>
        static Expression AndAll(IEnumerable<Expression> terms)
        {
            return terms.Aggregate((Expression)null, (a, b) => a == null ? b : Expression.AndAlso(a, b));
        }

        /// <summary>
        /// Flattens nested AndAlso nodes into their leaves in left-to-right order; a null WHERE
        /// gives no terms.
        /// </summary>
        static IEnumerable<Expression> SplitAnd(Expression e)
        {
            if (e == null)
                return Enumerable.Empty<Expression>();
            return e.NodeType == ExpressionType.AndAlso ? SplitAnd(((BinaryExpression)e).Left).Concat(SplitAnd(((BinaryExpression)e).Right)) : new[] { e };
        }

        Expression BindOrderBy(Type resultType, Expression source, LambdaExpression orderSelector, OrderType orderType)
        {
            // Pending ThenBys belong to this OrderBy, so they are taken and cleared before the
            // source is visited; an OrderBy inside the source starts with an empty list.
            var myThenBys = thenBys;
            thenBys = null;
            var projection = VisitSequence(source);
            map[orderSelector.Parameters[0]] = projection.Projector;
            var orderings = new List<OrderExpression> { new OrderExpression(orderType, Visit(orderSelector.Body)) };
            if (myThenBys != null)
            {
                // Backwards, because the ThenBys were recorded outermost first; each lambda is
                // bound against the same source projector as the OrderBy.
                for (int i = myThenBys.Count - 1; i >= 0; i--)
                {
                    var lambda = (LambdaExpression)myThenBys[i].Expression;
                    map[lambda.Parameters[0]] = projection.Projector;
                    orderings.Add(new OrderExpression(myThenBys[i].OrderType, Visit(lambda.Body)));
                }
            }
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, projection.Source, null, orderings), pc.Projector);
        }

        /// <summary>
        /// Builds no select: it records the unbound lambda and visits the source, where the OrderBy
        /// at the bottom of the chain consumes the list.
        /// </summary>
        Expression BindThenBy(Expression source, LambdaExpression orderSelector, OrderType orderType)
        {
            thenBys ??= new List<OrderExpression>();
            thenBys.Add(new OrderExpression(orderType, orderSelector));
            return Visit(source);
        }

        Expression BindGroupBy(Expression source, LambdaExpression keySelector, LambdaExpression elementSelector, LambdaExpression resultSelector)
        {
            // The source is visited here and again for the elements below; each visit draws new
            // aliases, so the group select and the element subquery read separate copies.
            var projection = VisitSequence(source);
            map[keySelector.Parameters[0]] = projection.Projector;
            var keyExpr = Visit(keySelector.Body);

            var elemExpr = projection.Projector;
            if (elementSelector != null)
            {
                map[elementSelector.Parameters[0]] = projection.Projector;
                elemExpr = Visit(elementSelector.Body);
            }

            // the key columns become the GROUP BY terms
            var keyProjection = ColumnProjector.ProjectColumns(keyExpr, projection.Source.Alias, projection.Source.Alias);
            var groupExprs = keyProjection.Columns.Select(c => c.Expression).ToList();

            // the elements of a group: the source again, where its key is the group's; aggregates over
            // it are tied back to the group select
            var subqueryBasis = VisitSequence(source);
            map[keySelector.Parameters[0]] = subqueryBasis.Projector;
            var subqueryKey = ColumnProjector.ProjectColumns(Visit(keySelector.Body), subqueryBasis.Source.Alias, subqueryBasis.Source.Alias);
            // Each key column of the element copy is paired with the matching GROUP BY term and
            // the pairs are ANDed, so the element select keeps the rows whose key equals the
            // group's, with NULL keys matched by KeysEqual.
            var correlation = subqueryKey.Columns.Select(c => c.Expression).Zip(groupExprs, KeysEqual).Aggregate(Expression.AndAlso);
            var subqueryElement = subqueryBasis.Projector;
            if (elementSelector != null)
            {
                map[elementSelector.Parameters[0]] = subqueryBasis.Projector;
                subqueryElement = Visit(elementSelector.Body);
            }
            var elementAlias = NextAlias();
            var elementPC = ColumnProjector.ProjectColumns(subqueryElement, elementAlias, subqueryBasis.Source.Alias);
            // Typed as a sequence of elemExpr's type, the element as bound over the group select's
            // source.
            var elementSubquery = new ProjectionExpression(
                new SelectExpression(TypeHelper.GetSequenceType(elemExpr.Type), elementAlias, elementPC.Columns, subqueryBasis.Source, correlation), elementPC.Projector);

            var alias = NextAlias();
            // The alias is drawn before the result selector is bound, because aggregates inside it
            // read this info to name the group select.
            var info = new GroupByInfo(alias, elemExpr);
            groupByMap[elementSubquery] = info;

            Expression resultExpr;
            if (resultSelector != null)
            {
                // While the result selector is bound, aggregates over its elements parameter find
                // this group as the current one; the previous value is restored for enclosing
                // groups.
                var saveGroupElement = currentGroupElement;
                currentGroupElement = elementSubquery;
                map[resultSelector.Parameters[0]] = keyProjection.Projector;
                map[resultSelector.Parameters[1]] = elementSubquery;
                resultExpr = Visit(resultSelector.Body);
                currentGroupElement = saveGroupElement;
            }
            else
            {
                // Without a result selector the result is Grouping(key, elements), built with its
                // first constructor and tying Key and Elements to the arguments so member reads on
                // the grouping resolve to them.
                var groupingType = typeof(Grouping<,>).MakeGenericType(keyExpr.Type, elemExpr.Type);
                resultExpr = Expression.New(groupingType.GetConstructors()[0], new[] { keyExpr, elementSubquery },
                    groupingType.GetProperty("Key"), groupingType.GetProperty("Elements"));
            }

            var pc = ColumnProjector.ProjectColumns(resultExpr, alias, projection.Source.Alias);
            // the grouping read back from this select ties its aggregates to it as well
            if (resultSelector == null)
                groupByMap[((NewExpression)pc.Projector).Arguments[1]] = info;
            // The group select reads the source directly, with no WHERE or ORDER BY and the key
            // terms as its GROUP BY.
            return new ProjectionExpression(
                new SelectExpression(TypeHelper.GetSequenceType(resultExpr.Type), alias, pc.Columns, projection.Source, null, null, groupExprs), pc.Projector);
        }

        /// <summary>
        /// Keys that are both NULL belong to one group.
        /// </summary>
        static Expression KeysEqual(Expression a, Expression b)
        {
            var equal = Expression.Equal(a, b);
            // A non-nullable value type cannot be NULL, so plain equality is enough.
            if (a.Type.IsValueType && Nullable.GetUnderlyingType(a.Type) == null)
                return equal;
            // SQL never treats NULL = NULL as true, so other keys also match when both are NULL:
            // (a IS NULL AND b IS NULL) OR a = b.
            return Expression.OrElse(Expression.AndAlso(Expression.Equal(a, Expression.Constant(null, a.Type)), Expression.Equal(b, Expression.Constant(null, b.Type))), equal);
        }

        /// <summary>
        /// Called only with the six aggregate names VisitMethodCall dispatches; any other name
        /// would map to Average.
        /// </summary>
        static AggregateType GetAggregateType(string methodName)
        {
            switch (methodName)
            {
                case "Count":
                case "LongCount": return AggregateType.Count;
                case "Min": return AggregateType.Min;
                case "Max": return AggregateType.Max;
                case "Sum": return AggregateType.Sum;
                default: return AggregateType.Average;
            }
        }

        Expression BindAggregate(Expression source, MethodInfo method, LambdaExpression argument, bool isRoot)
        {
            var returnType = method.ReturnType;
            var aggType = GetAggregateType(method.Name);
            bool hasPredicateArg = aggType == AggregateType.Count;
            bool isDistinct = false;
            bool argumentWasPredicate = false;

            // Sum(Distinct(x)) and the like fold the Distinct into a DISTINCT aggregate over the
            // source below it; Count keeps its Distinct as the source select.
            if (source is MethodCallExpression mcs && mcs.Method.Name == "Distinct" && mcs.Arguments.Count == 1
                && (mcs.Method.DeclaringType == typeof(Queryable) || mcs.Method.DeclaringType == typeof(Enumerable)) && aggType != AggregateType.Count)
            {
                source = mcs.Arguments[0];
                isDistinct = true;
            }

            if (argument != null && hasPredicateArg)
            {
                // Count(predicate) counts the rows of Where(predicate)
                source = MakeWhere(source, argument);
                argument = null;
                argumentWasPredicate = true;
            }

            var projection = VisitSequence(source);
            Expression argExpr = null;
            if (argument != null)
            {
                map[argument.Parameters[0]] = projection.Projector;
                argExpr = Visit(argument.Body);
            }
            else if (!hasPredicateArg)
            {
                // Without a selector, Min, Max, Sum and Average aggregate the element itself, such
                // as each number in Sum over numbers; Count is left with no argument.
                argExpr = projection.Projector;
            }

            var alias = NextAlias();
            Expression aggExpr = new AggregateExpression(returnType, aggType, argExpr, isDistinct);
            var selectType = TypeHelper.GetSequenceType(returnType);
            // A single column with an empty name holds the aggregate over the source, with no
            // WHERE.
            var select = new SelectExpression(selectType, alias, new[] { new ColumnDeclaration("", aggExpr) }, projection.Source, null);

            // At the root, an aggregator lambda calls Enumerable.Single on the rows read, yielding
            // the one value.
            if (isRoot)
            {
                var p = Expression.Parameter(selectType, "p");
                var gator = Expression.Lambda(Expression.Call(typeof(Enumerable), "Single", new[] { returnType }, p), p);
                return new ProjectionExpression(select, new ColumnExpression(returnType, alias, ""), gator);
            }

            // Inside another query the aggregate is a scalar subquery over its source.
            var subquery = new ScalarExpression(returnType, select);
            // When the source is the elements of a group, the aggregate is rebound against the
            // group's element so the group select can compute it; a Count whose predicate became a
            // Where stays a scalar subquery.
            if (!argumentWasPredicate && groupByMap.TryGetValue(projection, out var info))
            {
                // rebind the argument against the element of the group select, so the aggregate
                // can become one of that select's columns
                if (argument != null)
                {
                    map[argument.Parameters[0]] = info.Element;
                    argExpr = Visit(argument.Body);
                }
                else if (!hasPredicateArg)
                {
                    argExpr = info.Element;
                }
                aggExpr = new AggregateExpression(returnType, aggType, argExpr, isDistinct);
                // Directly over the group whose result selector is being bound, the bare aggregate
                // is returned; elsewhere it also carries the group select's alias and the scalar
                // subquery.
                if (projection == currentGroupElement)
                    return aggExpr;
                return new AggregateSubqueryExpression(info.Alias, aggExpr, subquery);
            }
            return subquery;
        }

        static Expression MakeWhere(Expression source, LambdaExpression predicate)
        {
            // Queryable.Where takes a quoted lambda and Enumerable.Where a bare one, matching the
            // kind of source.
            var elementType = TypeHelper.GetElementType(source.Type);
            return typeof(IQueryable).IsAssignableFrom(source.Type)
                ? Expression.Call(typeof(Queryable), "Where", new[] { elementType }, source, Expression.Quote(predicate))
                : Expression.Call(typeof(Enumerable), "Where", new[] { elementType }, source, predicate);
        }

        Expression BindDistinct(Type resultType, Expression source)
        {
            var projection = VisitSequence(source);
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            // The same columns as the source, marked DISTINCT.
            return new ProjectionExpression(new SelectExpression(resultType, alias, pc.Columns, projection.Source, null, null, null, true), pc.Projector);
        }

        /// <summary>
        /// Each Skip or Take wraps the source in its own select, so Skip(10).Take(5) gives a select
        /// with offset 10 inside a select with limit 5.
        /// </summary>
        Expression BindSkipTake(Type resultType, Expression source, Expression skip, Expression take)
        {
            var projection = VisitSequence(source);
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            return new ProjectionExpression(
                new SelectExpression(resultType, alias, pc.Columns, projection.Source, null, null, null, false, Visit(skip), Visit(take)), pc.Projector);
        }

        /// <summary>
        /// Inside another query, one value is a scalar subquery (NULL, so the default, when it has no
        /// row); other results are a nested query read with the same operator.
        /// </summary>
        Expression BindFirst(Expression source, LambdaExpression predicate, MethodInfo method, bool isRoot)
        {
            var projection = VisitSequence(source);
            Expression where = null;
            if (predicate != null)
            {
                map[predicate.Parameters[0]] = projection.Projector;
                where = Visit(predicate.Body);
            }
            // Single reads two rows, so that a second one is seen
            var take = Expression.Constant(method.Name.StartsWith("First") ? 1 : 2);
            var alias = NextAlias();
            var pc = ColumnProjector.ProjectColumns(projection.Projector, alias, projection.Source.Alias);
            var elementType = projection.Projector.Type;
            var p = Expression.Parameter(TypeHelper.GetSequenceType(elementType), "p");
            // The aggregator calls the same Enumerable method, such as First or SingleOrDefault,
            // on the rows read, so an empty or two-row result fails or defaults as it does in
            // LINQ.
            var gator = Expression.Lambda(Expression.Call(typeof(Enumerable), method.Name, new[] { elementType }, p), p);
            var select = new SelectExpression(TypeHelper.GetSequenceType(elementType), alias, pc.Columns, projection.Source, where, null, null, false, null, take);
            // Away from the root, a query that projects one column becomes a scalar subquery;
            // otherwise it stays a nested projection with its aggregator.
            if (!isRoot && pc.Projector is ColumnExpression)
                return new ScalarExpression(elementType, select);
            return new ProjectionExpression(select, pc.Projector, gator);
        }

        Expression BindAnyAll(Expression source, MethodInfo method, LambdaExpression predicate, bool isRoot)
        {
            // All(p) is bound as NOT Any(NOT p): with p = x => x > 0, the rows where NOT (x > 0)
            // are filtered and the EXISTS over them is negated.
            bool isAll = method.Name == "All";
            if (predicate != null)
            {
                if (isAll)
                    predicate = Expression.Lambda(Expression.Not(predicate.Body), predicate.Parameters);
                source = MakeWhere(source, predicate);
            }
            // Any without a predicate is EXISTS over the plain source.
            var projection = VisitSequence(source);
            Expression result = new ExistsExpression(projection.Source);
            if (isAll)
                result = Expression.Not(result);
            // At the root the boolean is read back through a one-row select; nested, it stays a
            // condition.
            return isRoot ? GetSingletonSequence(result) : result;
        }

        Expression BindContains(Expression source, Expression match, bool isRoot)
        {
            Expression result;
            // A local collection, a constant that is not a query, gives IN over its values, each a
            // constant of the element type; a query source gives IN over its select.
            if (source is ConstantExpression constant && !(constant.Value is IQueryable))
            {
                var elementType = TypeHelper.GetElementType(source.Type);
                var values = ((IEnumerable)constant.Value).Cast<object>().Select(v => (Expression)Expression.Constant(v, elementType));
                result = new InExpression(Visit(match), values);
            }
            else
            {
                var projection = VisitSequence(source);
                result = new InExpression(Visit(match), projection.Source);
            }
            return isRoot ? GetSingletonSequence(result) : result;
        }

        /// <summary>
        /// A select of one value with no source, read back with Single.
        /// </summary>
        Expression GetSingletonSequence(Expression expr)
        {
            // The select has no FROM and one column named value; Single reads its one row.
            var p = Expression.Parameter(TypeHelper.GetSequenceType(expr.Type), "p");
            var gator = Expression.Lambda(Expression.Call(typeof(Enumerable), "Single", new[] { expr.Type }, p), p);
            var alias = NextAlias();
            var select = new SelectExpression(p.Type, alias, new[] { new ColumnDeclaration("value", expr) }, null, null);
            return new ProjectionExpression(select, new ColumnExpression(expr.Type, alias, "value"), gator);
        }

        protected override Expression VisitConstant(ConstantExpression c)
        {
            if (c.Value is IQueryable query)
            {
                // A query object whose expression is a constant holding itself is a root; when it
                // is a table it becomes that table's projection, and any other root stays a
                // constant.
                if (query.Expression is ConstantExpression rootConstant && rootConstant.Value == query)
                {
                    if (rootConstant.IsTable())
                        return GetTableProjection(query.ElementType);
                }
                else
                {
                    // a query composed elsewhere and used inside this one
                    return Visit(Evaluator.PartialEval(query.Expression, CanBeEvaluatedLocally));
                }
            }
            return c;
        }

        /// <summary>
        /// Decides what PartialEval may compute on the client: never a query object, a Queryable or
        /// Enumerable operator, a parameter or a lambda, so the composed query's structure is left
        /// for binding.
        /// </summary>
        static bool CanBeEvaluatedLocally(Expression e)
        {
            if (e is ConstantExpression { Value: IQueryable })
                return false;
            if (e is MethodCallExpression mc && (mc.Method.DeclaringType == typeof(Queryable) || mc.Method.DeclaringType == typeof(Enumerable)))
                return false;
            return e.NodeType != ExpressionType.Parameter && e.NodeType != ExpressionType.Lambda;
        }

        /// <summary>
        /// A select of every mapped column of the entity's table, read back into a new entity.
        /// </summary>
        ProjectionExpression GetTableProjection(Type elementType)
        {
            // Two aliases: one for the table itself and one for the select over it, which the
            // projector reads.
            var tableAlias = NextAlias();
            var selectAlias = NextAlias();
            var table = new TableExpression(TypeHelper.GetSequenceType(elementType), tableAlias, elementType.GetQualifiedTableName());
            var columns = new List<ColumnDeclaration>();
            var bindings = new List<MemberBinding>();
            // Example: properties Id and Name mapped to columns id and name give select t1 with id
            // = t0.id and name = t0.name over table t0, and the projector new Entity { Id = t1.id,
            // Name = t1.name }.
            foreach (var property in elementType.GetMappedProperties())
            {
                var columnName = property.GetPropertyAttribute<DbColumnAttribute>().Name;
                columns.Add(new ColumnDeclaration(columnName, new ColumnExpression(property.PropertyType, tableAlias, columnName)));
                bindings.Add(Expression.Bind(property, new ColumnExpression(property.PropertyType, selectAlias, columnName)));
            }
            var projector = Expression.MemberInit(Expression.New(elementType), bindings);
            return new ProjectionExpression(new SelectExpression(table.Type, selectAlias, columns, table, null), projector);
        }

        protected override Expression VisitParameter(ParameterExpression p)
        {
            // Lambda parameters bound by a Bind method become their source's projector; other
            // parameters, such as a compiled query's, are left as they are.
            return map.TryGetValue(p, out var e) ? e : p;
        }

        protected override Expression VisitMemberAccess(MemberExpression m)
        {
            // The object is visited first, so a member read on a lambda parameter is read on the
            // projector that replaced it: c.Name with c mapped to new Customer { Name = t1.Name }
            // resolves to t1.Name.
            var source = Visit(m.Expression);
            switch (source)
            {
                case MemberInitExpression min:
                    foreach (var binding in min.Bindings)
                    {
                        if (binding is MemberAssignment assignment && MembersMatch(assignment.Member, m.Member))
                            return assignment.Expression;
                    }
                    break;
                // Anonymous types arrive as New with Members, which may name the get_ accessor
                // methods rather than the properties; MembersMatch accepts both.
                case NewExpression nex when nex.Members != null:
                    for (int i = 0; i < nex.Members.Count; i++)
                    {
                        if (MembersMatch(nex.Members[i], m.Member))
                            return nex.Arguments[i];
                    }
                    break;
            }
            // No binding matched, so the member read is kept, rebuilt only when its object
            // changed.
            return source == m.Expression ? m : Expression.MakeMemberAccess(source, m.Member);
        }

        /// <summary>
        /// A nested query given to an IQueryable&lt;T&gt; member is read as a sequence and converted.
        /// </summary>
        protected override Expression VisitNew(NewExpression nex)
        {
            var args = VisitExpressionList(nex.Arguments);
            if (args == nex.Arguments)
                return nex;
            var parameters = nex.Constructor.GetParameters();
            // An argument whose bound type no longer fits its constructor parameter, such as a
            // nested query typed as a plain sequence, is wrapped in a Convert to the parameter's
            // type.
            var converted = args.Select((a, i) => parameters[i].ParameterType.IsAssignableFrom(a.Type) ? a : Expression.Convert(a, parameters[i].ParameterType));
            return nex.Members != null ? Expression.New(nex.Constructor, converted, nex.Members) : Expression.New(nex.Constructor, converted);
        }

        static bool MembersMatch(MemberInfo a, MemberInfo b)
        {
            // Equal names, or a property name against its getter's name: Name matches get_Name
            // either way round.
            return a.Name == b.Name || a.Name == "get_" + b.Name || "get_" + a.Name == b.Name;
        }

        /// <summary>
        /// Reports whether any column anywhere in the expression reads the given alias.
        /// </summary>
        class AliasReferenceFinder : DbExpressionVisitor
        {
            readonly string alias;
            bool found;

            AliasReferenceFinder(string alias)
            {
                this.alias = alias;
            }

            internal static bool Refers(Expression expression, string alias)
            {
                var finder = new AliasReferenceFinder(alias);
                finder.Visit(expression);
                return finder.found;
            }

            protected override Expression VisitColumn(ColumnExpression column)
            {
                found |= column.Alias == alias;
                return column;
            }
        }

        /// <summary>
        /// Reads the columns of a select's source through the select, declaring those it lacks.
        /// </summary>
        class SourceColumnMapper : DbExpressionVisitor
        {
            readonly SelectExpression select;
            readonly HashSet<string> sourceAliases;

            internal SourceColumnMapper(SelectExpression select)
            {
                this.select = select;
                // Only columns of the aliases produced by the select's FROM are mapped; the
                // working column list starts as a copy of the select's columns.
                sourceAliases = AliasesProduced.Gather(select.From);
                Columns = select.Columns.ToList();
            }

            internal List<ColumnDeclaration> Columns { get; }

            internal Expression Map(Expression expression) => Visit(expression);

            protected override Expression VisitColumn(ColumnExpression column)
            {
                if (!sourceAliases.Contains(column.Alias))
                    return column;
                // Reuses a column that already declares the same alias and name, or else declares
                // one: select t3 with two columns, given t2.CustomerId, gains CustomerId2 =
                // t2.CustomerId, and the column is read as t3.CustomerId2.
                var declaration = Columns.FirstOrDefault(d => d.Expression is ColumnExpression c && c.Alias == column.Alias && c.Name == column.Name);
                if (declaration == null)
                    Columns.Add(declaration = new ColumnDeclaration(column.Name + Columns.Count, column));
                return new ColumnExpression(column.Type, select.Alias, declaration.Name);
            }
        }

        /// <summary>
        /// What an aggregate over a group needs: the alias of the group select and the element as
        /// bound over that select's source.
        /// </summary>
        class GroupByInfo
        {
            internal GroupByInfo(string alias, Expression element)
            {
                Alias = alias;
                Element = element;
            }

            internal string Alias { get; }
            internal Expression Element { get; }
        }
    }
}
