using PeachEntityFramework.Core;

namespace PeachEntityFramework.Core.Helpers
{
    /// <summary>
    /// Kinds of rule a record can break during validation; None means no violation.
    /// </summary>
    public enum DataViolation
    {
        /// <summary>
        /// The none
        /// </summary>
        None,
        /// <summary>
        /// The multiple
        /// </summary>
        Multiple,
        /// <summary>
        /// The null violation
        /// </summary>
        NullViolation,
        /// <summary>
        /// The maximum length violation
        /// </summary>
        MaxLengthViolation
    };
}
