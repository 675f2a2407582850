using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// An immutable name-to-expression pair for one column in a select list. It can only be created
    /// inside this assembly.
    /// </summary>
    public class ColumnDeclaration
    {
        string name;
        Expression expression;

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
    /// One ORDER BY term, pairing a direction with the expression being sorted on. It cannot be
    /// changed after it is built.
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
}
