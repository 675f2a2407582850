/*
 * Declares a helper that removes a batch of entities and returns a bool.
 */
using System.Collections.Generic;

namespace PeachEntityFramework.Core.Helpers
{
    public interface IDeleteHelper<T>
    {
        bool Remove(IEnumerable<T> items);
    }
}
