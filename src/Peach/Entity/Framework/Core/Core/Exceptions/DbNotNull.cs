/*
 * Exception whose message names the field that was left empty.
 */
using System;

namespace Peach.Entity.Framework.Core.Core.Exceptions
{
    public class DbNotNull : Exception
    {
        public DbNotNull(string field) : base(field + " is not allowed to be empty")
        {
        }
    }
}
