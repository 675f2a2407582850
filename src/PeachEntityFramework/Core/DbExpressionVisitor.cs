/*
 * Walks expression trees that mix standard LINQ nodes with the query's database nodes, rebuilding
 * only what changes. Visit dispatches database node types first and standard node classes second.
 * Each VisitX rebuilds its node from the visited children, and the list helpers hand back the
 * original collection when nothing in it changed, so callers detect change by comparing
 * references. Subclasses override single VisitX methods and call the base to keep the walk going.
 * Node kinds outside both switches throw NotSupportedException.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// One visitor of the standard nodes and the database nodes. Each Visit method rebuilds a node
    /// only when one of its children changed, so an untouched tree comes back as the same objects.
    /// </summary>
    internal abstract class DbExpressionVisitor
    {
        protected virtual Expression Visit(Expression exp)
        {
            if (exp == null)
                return null;
            // Database nodes are recognised by IsDbExpression and switched on as DbExpressionType
            // values. The standard switch below would not route them.
            if (exp.NodeType.IsDbExpression())
            {
                switch ((DbExpressionType)exp.NodeType)
                {
                    case DbExpressionType.Table: return VisitTable((TableExpression)exp);
                    case DbExpressionType.Column: return VisitColumn((ColumnExpression)exp);
                    case DbExpressionType.Select: return VisitSelect((SelectExpression)exp);
                    case DbExpressionType.Projection: return VisitProjection((ProjectionExpression)exp);
                    case DbExpressionType.Join: return VisitJoin((JoinExpression)exp);
                    case DbExpressionType.Aggregate: return VisitAggregate((AggregateExpression)exp);
                    // Scalar, Exists and In share one method, which tells them apart by class.
                    case DbExpressionType.Scalar:
                    case DbExpressionType.Exists:
                    case DbExpressionType.In: return VisitSubquery((SubqueryExpression)exp);
                    case DbExpressionType.AggregateSubquery: return VisitAggregateSubquery((AggregateSubqueryExpression)exp);
                    case DbExpressionType.NamedValue: return VisitNamedValue((NamedValueExpression)exp);
                    default: throw new NotSupportedException($"The database node '{(DbExpressionType)exp.NodeType}' is not supported");
                }
            }
            // Standard nodes are matched by class rather than NodeType, so every binary operator
            // goes to VisitBinary and every unary one, Convert and Not included, goes to
            // VisitUnary. Blocks, loops, defaults and other kinds not listed throw.
            switch (exp)
            {
                case UnaryExpression u: return VisitUnary(u);
                case BinaryExpression b: return VisitBinary(b);
                case TypeBinaryExpression t: return VisitTypeIs(t);
                case ConditionalExpression c: return VisitConditional(c);
                case ConstantExpression c: return VisitConstant(c);
                case ParameterExpression p: return VisitParameter(p);
                case MemberExpression m: return VisitMemberAccess(m);
                case MethodCallExpression m: return VisitMethodCall(m);
                case LambdaExpression l: return VisitLambda(l);
                case NewExpression n: return VisitNew(n);
                case NewArrayExpression n: return VisitNewArray(n);
                case InvocationExpression i: return VisitInvocation(i);
                case MemberInitExpression m: return VisitMemberInit(m);
                case ListInitExpression l: return VisitListInit(l);
                default: throw new NotSupportedException($"The expression '{exp.NodeType}' is not supported");
            }
        }

        /// <summary>
        /// The Update methods of System.Linq.Expressions return the same node when every child
        /// passed in is the one it already holds. That is what keeps an untouched tree identical.
        /// </summary>
        protected virtual Expression VisitUnary(UnaryExpression u) => u.Update(Visit(u.Operand));

        /// <summary>
        /// Conversion is null for most binary nodes. Visit returns null for it, and a cast of null
        /// succeeds.
        /// </summary>
        protected virtual Expression VisitBinary(BinaryExpression b) => b.Update(Visit(b.Left), (LambdaExpression)Visit(b.Conversion), Visit(b.Right));

        protected virtual Expression VisitTypeIs(TypeBinaryExpression b) => b.Update(Visit(b.Expression));

        protected virtual Expression VisitConstant(ConstantExpression c) => c;

        protected virtual Expression VisitConditional(ConditionalExpression c) => c.Update(Visit(c.Test), Visit(c.IfTrue), Visit(c.IfFalse));

        protected virtual Expression VisitParameter(ParameterExpression p) => p;

        protected virtual Expression VisitMemberAccess(MemberExpression m) => m.Update(Visit(m.Expression));

        protected virtual Expression VisitMethodCall(MethodCallExpression m) => m.Update(Visit(m.Object), VisitExpressionList(m.Arguments));

        protected virtual Expression VisitLambda(LambdaExpression lambda)
        {
            var body = Visit(lambda.Body);
            // Only the body is visited and the parameters are kept. Passing lambda.Type keeps the
            // delegate type, so an Expression<Func<...>> stays one after rebuilding.
            return body != lambda.Body ? Expression.Lambda(lambda.Type, body, lambda.Parameters) : lambda;
        }

        protected virtual Expression VisitNew(NewExpression nex) => nex.Update(VisitExpressionList(nex.Arguments));

        protected virtual Expression VisitNewArray(NewArrayExpression na) => na.Update(VisitExpressionList(na.Expressions));

        protected virtual Expression VisitInvocation(InvocationExpression iv) => iv.Update(Visit(iv.Expression), VisitExpressionList(iv.Arguments));

        /// <summary>
        /// The constructor call goes through VisitNew, so an override of VisitNew applies here too.
        /// Nested member and list bindings are visited recursively by VisitBinding.
        /// </summary>
        protected virtual Expression VisitMemberInit(MemberInitExpression init) => init.Update((NewExpression)VisitNew(init.NewExpression), init.Bindings.Select(VisitBinding).ToList());

        protected virtual Expression VisitListInit(ListInitExpression init) => init.Update((NewExpression)VisitNew(init.NewExpression), init.Initializers.Select(i => i.Update(VisitExpressionList(i.Arguments))).ToList());

        protected virtual MemberBinding VisitBinding(MemberBinding binding)
        {
            switch (binding)
            {
                case MemberAssignment a: return a.Update(Visit(a.Expression));
                case MemberMemberBinding mm: return mm.Update(mm.Bindings.Select(VisitBinding).ToList());
                case MemberListBinding ml: return ml.Update(ml.Initializers.Select(i => i.Update(VisitExpressionList(i.Arguments))).ToList());
                default: throw new NotSupportedException($"The binding '{binding.BindingType}' is not supported");
            }
        }

        /// <summary>
        /// Copy-on-change: no list is made until an element comes back different. At that point the
        /// earlier elements are copied and every later result is appended. With three arguments
        /// where only the second changes, list starts as [a0, p1] and ends as [a0, p1, a2]. If
        /// nothing changes, original itself is returned.
        /// </summary>
        protected ReadOnlyCollection<Expression> VisitExpressionList(ReadOnlyCollection<Expression> original)
        {
            List<Expression> list = null;
            for (int i = 0; i < original.Count; i++)
            {
                var p = Visit(original[i]);
                if (list != null)
                    list.Add(p);
                else if (p != original[i])
                {
                    list = new List<Expression>(original.Take(i)) { p };
                }
            }
            return list?.AsReadOnly() ?? original;
        }

        /// <summary>
        /// Tables and columns have no children, so the base returns them unchanged. ColumnProjector
        /// and ProjectionBuilder override VisitColumn.
        /// </summary>
        protected virtual Expression VisitTable(TableExpression table) => table;

        protected virtual Expression VisitColumn(ColumnExpression column) => column;

        /// <summary>
        /// The From of a select and both sides of a join pass through here, so a visitor can treat
        /// sources apart from other nodes.
        /// </summary>
        protected virtual Expression VisitSource(Expression source) => Visit(source);

        /// <summary>
        /// The source is visited first, then the clauses in the order the SQL names them, so values
        /// of the same clauses get the same order in two queries built alike.
        /// </summary>
        protected virtual Expression VisitSelect(SelectExpression select)
        {
            // The visit order matters to overrides. AggregateRewriter relies on From being visited
            // before Columns, so a group's select is rewritten before the outer columns that read
            // its aggregates.
            var from = VisitSource(select.From);
            var where = Visit(select.Where);
            var groupBy = VisitExpressionList(select.GroupBy);
            var orderBy = VisitOrderBy(select.OrderBy);
            var skip = Visit(select.Skip);
            var take = Visit(select.Take);
            var columns = VisitColumnDeclarations(select.Columns);
            if (from != select.From || where != select.Where || groupBy != select.GroupBy || orderBy != select.OrderBy
                || skip != select.Skip || take != select.Take || columns != select.Columns)
            {
                // The constructor takes orderBy before groupBy, the reverse of the visit order
                // above. Type, Alias and IsDistinct carry over unchanged.
                return new SelectExpression(select.Type, select.Alias, columns, from, where, orderBy, groupBy, select.IsDistinct, skip, take);
            }
            return select;
        }

        protected virtual Expression VisitJoin(JoinExpression join)
        {
            var left = VisitSource(join.Left);
            var right = VisitSource(join.Right);
            var condition = Visit(join.Condition);
            if (left != join.Left || right != join.Right || condition != join.Condition)
                return new JoinExpression(join.Type, join.Join, left, right, condition);
            return join;
        }

        protected virtual Expression VisitAggregate(AggregateExpression aggregate)
        {
            var arg = Visit(aggregate.Argument);
            // AggregateType and IsDistinct carry over unchanged. Only the argument is visited.
            return arg != aggregate.Argument ? new AggregateExpression(aggregate.Type, aggregate.AggregateType, arg, aggregate.IsDistinct) : aggregate;
        }

        protected virtual Expression VisitSubquery(SubqueryExpression subquery)
        {
            switch (subquery)
            {
                case ScalarExpression scalar:
                    {
                        var select = (SelectExpression)Visit(scalar.Select);
                        return select != scalar.Select ? new ScalarExpression(scalar.Type, select) : scalar;
                    }
                case ExistsExpression exists:
                    {
                        var select = (SelectExpression)Visit(exists.Select);
                        return select != exists.Select ? new ExistsExpression(select) : exists;
                    }
                // Visit routes only Scalar, Exists and In here, so whatever is left is taken as an
                // InExpression.
                default:
                    {
                        var @in = (InExpression)subquery;
                        var expr = Visit(@in.Expression);
                        // An In holds either a select or a list of values. A null Select means the
                        // values form.
                        if (@in.Select != null)
                        {
                            var select = (SelectExpression)Visit(@in.Select);
                            return expr != @in.Expression || select != @in.Select ? new InExpression(expr, select) : @in;
                        }
                        var values = VisitExpressionList(@in.Values);
                        return expr != @in.Expression || values != @in.Values ? new InExpression(expr, values) : @in;
                    }
            }
        }

        protected virtual Expression VisitAggregateSubquery(AggregateSubqueryExpression aggregate)
        {
            // Only the subquery form is visited, and the result must still be a ScalarExpression
            // for the cast. GroupByAlias and AggregateInGroupSelect pass through untouched, and
            // AggregateRewriter reads AggregateInGroupSelect from them.
            var subquery = (ScalarExpression)Visit(aggregate.AggregateAsSubquery);
            return subquery != aggregate.AggregateAsSubquery ? new AggregateSubqueryExpression(aggregate.GroupByAlias, aggregate.AggregateInGroupSelect, subquery) : aggregate;
        }

        /// <summary>
        /// The value inside is not visited. A visitor that needs it, such as ProjectionBuilder,
        /// overrides this method.
        /// </summary>
        protected virtual Expression VisitNamedValue(NamedValueExpression value) => value;

        protected virtual Expression VisitProjection(ProjectionExpression projection)
        {
            // An override of VisitSelect must return a SelectExpression here, or the cast throws.
            // The Aggregator lambda is carried over without being visited.
            var source = (SelectExpression)Visit(projection.Source);
            var projector = Visit(projection.Projector);
            if (source != projection.Source || projector != projection.Projector)
                return new ProjectionExpression(source, projector, projection.Aggregator);
            return projection;
        }

        protected ReadOnlyCollection<ColumnDeclaration> VisitColumnDeclarations(ReadOnlyCollection<ColumnDeclaration> columns)
        {
            List<ColumnDeclaration> alternate = null;
            for (int i = 0; i < columns.Count; i++)
            {
                var column = columns[i];
                var e = Visit(column.Expression);
                // This is the same copy-on-change as VisitExpressionList. After the first change,
                // unchanged declarations are reused as they are, and changed ones keep their
                // names.
                if (alternate == null && e != column.Expression)
                    alternate = columns.Take(i).ToList();
                alternate?.Add(e == column.Expression ? column : new ColumnDeclaration(column.Name, e));
            }
            return alternate?.AsReadOnly() ?? columns;
        }

        protected ReadOnlyCollection<OrderExpression> VisitOrderBy(ReadOnlyCollection<OrderExpression> orderBy)
        {
            List<OrderExpression> alternate = null;
            for (int i = 0; i < orderBy.Count; i++)
            {
                var order = orderBy[i];
                var e = Visit(order.Expression);
                if (alternate == null && e != order.Expression)
                    alternate = orderBy.Take(i).ToList();
                // After the first change, unchanged order entries are reused as they are, and
                // rebuilt ones keep their OrderType.
                alternate?.Add(e == order.Expression ? order : new OrderExpression(order.OrderType, e));
            }
            return alternate?.AsReadOnly() ?? orderBy;
        }
    }
}
