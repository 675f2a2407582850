/*
 * Enums for join kinds, sort order and aggregate functions; PeachAggerateFunction starts at 1, so
 * Count is 2.
 */
namespace PeachEntityFramework.Core
{
    public enum JoinType
    {
        CrossJoin,
        InnerJoin,
        CrossApply,
        LeftOuter
    }
    public enum OrderType
    {
        Ascending,
        Descending
    }
    public enum PeachAggerateFunction
    {
        Any = 1,
        Count
    }
}
