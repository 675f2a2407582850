using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    internal static class DbExpressionExtensions
    {
        internal static bool IsDbExpression(this ExpressionType et)
        {
            // Custom database expression node types are numbered from DbExpressionType.Table up,
            // clear of the built-in ExpressionType values.
            return (int)et >= (int)DbExpressionType.Table;
        }
    }

}
