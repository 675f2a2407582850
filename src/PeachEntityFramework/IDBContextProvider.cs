using System;
using System.Data.Common;

namespace PeachEntityFramework
{
    /// <summary>
    /// Flags enum: members are distinct bits and can be combined, so None must stay zero.
    /// </summary>
    [Flags]
    public enum TracedOperations
    {
        None = 0x0,
        /// <summary>
        /// The insert
        /// </summary>
        Insert = 0x001,
        /// <summary>
        /// The update
        /// </summary>
        Update = 0x002,
        /// <summary>
        /// The delete
        /// </summary>
        Delete = 0x004,
        /// <summary>
        /// Combines all three bits, giving the value 7.
        /// </summary>
        All = Insert | Update | Delete
    };

    /// <summary>
    /// Interface IDBContextProvider
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    public interface IDBContextProvider : IDisposable
    {
        /// <summary>
        /// Spelled as it stands; implementers must match this exact name.
        /// </summary>
        TimeSpan Timout { get; set; }
        DbDataReader ExecuteQuery(string query);
        /// <summary>
        /// Returns an int, typically the count of rows affected.
        /// </summary>
        int ExecuteNonQuery(string query);
        void EnableManagedNetworkingOnWindows();
    }
}
