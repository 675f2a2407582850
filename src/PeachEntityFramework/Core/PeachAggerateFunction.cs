using System.Linq.Expressions;

namespace PeachEntityFramework.Core
{
    public enum AggregateType
    {
        /// <summary>
        /// The count
        /// </summary>
        Count,
        /// <summary>
        /// The minimum
        /// </summary>
        Min,
        /// <summary>
        /// The maximum
        /// </summary>
        Max,
        /// <summary>
        /// The sum
        /// </summary>
        Sum,
        /// <summary>
        /// The average
        /// </summary>
        Average
    }
    /// <summary>
    /// Numbering starts at 1000 so these values stay clear of the built-in ExpressionType members;
    /// each later member follows in order, so RowCount is 1013.
    /// </summary>
    public enum DbExpressionType
    {
        Table = 1000,
        Column,
        Select,
        Projection,
        Join,
        Aggregate,
        Scalar,
        Exists,
        In,
        Grouping,
        AggregateSubquery,
        IsNull,
        Between,
        RowCount,
        NamedValue
    }
}
