using Peach.Entity.Framework.Core.Core.Helpers;
using PeachEntityFramework.Core;
using PeachEntityFramework.Core.Helpers;
using PeachEntityFramework.Core.Resolvers;
using System.Linq.Expressions;

namespace Peach.Entity.Framework.Core.Core.Builders
{
    internal class SqlEnumerator
    {
        /// <summary>
        /// Static and mutable, so every caller in the process shares one value; it starts false.
        /// </summary>
        public static bool UseTable = false;      
    }
}
