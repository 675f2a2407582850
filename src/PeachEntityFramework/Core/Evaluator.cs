using System.Collections.Generic;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Computes ahead of translation every subtree that does not depend on the query's rows, so
    /// closures, local variables and method results reach the SQL as plain values.
    /// </summary>
    internal static class Evaluator
    {
        internal static Expression PartialEval(Expression expression, Func<Expression, bool> fnCanBeEvaluated)
        {
            expression = new SpanContainsRewriter().Visit(expression);
            return new SubtreeEvaluator(new Nominator(fnCanBeEvaluated).Nominate(expression)).Visit(expression);
        }

        /// <summary>
        /// C# 14 binds an array's Contains to MemoryExtensions.Contains over an implicit span, which
        /// cannot be computed as a value; it becomes Enumerable.Contains over the array again.
        /// </summary>
        class SpanContainsRewriter : ExpressionVisitor
        {
            protected override Expression VisitMethodCall(MethodCallExpression m)
            {
                if (m.Method.DeclaringType == typeof(MemoryExtensions) && m.Method.Name == "Contains" && m.Arguments.Count == 2
                    && m.Arguments[0] is MethodCallExpression { Method.Name: "op_Implicit", Arguments.Count: 1 } span)
                    return Expression.Call(typeof(Enumerable), "Contains", new[] { m.Arguments[1].Type }, Visit(span.Arguments[0]), Visit(m.Arguments[1]));
                return base.VisitMethodCall(m);
            }
        }

        /// <summary>
        /// Replaces each nominated subtree by a constant of its value.
        /// </summary>
        class SubtreeEvaluator : ExpressionVisitor
        {
            readonly HashSet<Expression> candidates;

            internal SubtreeEvaluator(HashSet<Expression> candidates)
            {
                this.candidates = candidates;
            }

            public override Expression Visit(Expression exp)
            {
                if (exp == null)
                    return null;
                if (candidates.Contains(exp))
                    return Evaluate(exp);
                return base.Visit(exp);
            }

            /// <summary>
            /// The object an initializer creates stays in place; only its values are computed.
            /// </summary>
            protected override Expression VisitMemberInit(MemberInitExpression node)
            {
                return node.Update((NewExpression)base.VisitNew(node.NewExpression), Visit(node.Bindings, VisitMemberBinding));
            }

            static Expression Evaluate(Expression e)
            {
                if (e.NodeType == ExpressionType.Constant)
                    return e;
                var value = Expression.Lambda(e).Compile(preferInterpretation: true).DynamicInvoke(null);
                return Expression.Constant(value, e.Type);
            }
        }

        /// <summary>
        /// Nominates the largest subtrees whose nodes can all be evaluated locally.
        /// </summary>
        class Nominator : ExpressionVisitor
        {
            readonly Func<Expression, bool> fnCanBeEvaluated;
            HashSet<Expression> candidates;
            bool cannotBeEvaluated;

            internal Nominator(Func<Expression, bool> fnCanBeEvaluated)
            {
                this.fnCanBeEvaluated = fnCanBeEvaluated;
            }

            internal HashSet<Expression> Nominate(Expression expression)
            {
                candidates = new HashSet<Expression>();
                Visit(expression);
                return candidates;
            }

            public override Expression Visit(Expression expression)
            {
                if (expression != null)
                {
                    bool saveCannotBeEvaluated = cannotBeEvaluated;
                    cannotBeEvaluated = false;
                    base.Visit(expression);
                    if (!cannotBeEvaluated)
                    {
                        if (fnCanBeEvaluated(expression))
                            candidates.Add(expression);
                        else
                            cannotBeEvaluated = true;
                    }
                    cannotBeEvaluated |= saveCannotBeEvaluated;
                }
                return expression;
            }
        }
    }
}
