using PeachEntityFramework.Core.Helpers;
using System.Linq.Expressions;


namespace PeachEntityFramework.JQueryDataTables
{
    /// <summary>
    /// Sort direction for a data grid column.
    /// </summary>
    public enum JqdtColumnOrderDirection { 
        /// <summary>
        /// The ASC
        /// </summary>
        Asc, 
        /// <summary>
        /// The desc
        /// </summary>
        Desc 
    }
}
