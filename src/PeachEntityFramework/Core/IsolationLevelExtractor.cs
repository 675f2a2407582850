using System.Data;
using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// Takes every SetIsolationLevel call out of a tree and gives back the level it named; the
    /// outermost call wins.
    /// </summary>
    internal class IsolationLevelExtractor : ExpressionVisitor
    {
        private IsolationLevel? level;

        internal static Expression Extract(Expression expression, out IsolationLevel? isolationLevel)
        {
            var extractor = new IsolationLevelExtractor();
            var result = extractor.Visit(expression);
            isolationLevel = extractor.level;
            return result;
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            if (node.Method.IsGenericMethod && node.Method.GetGenericMethodDefinition() == QueryableIsolationExtensions.SetIsolationLevelMethod)
            {
                level ??= (IsolationLevel)((ConstantExpression)node.Arguments[1]).Value;
                return Visit(node.Arguments[0]);
            }
            return base.VisitMethodCall(node);
        }
    }
}
