/*
 * Serializable description of a database index; ToString shows only uniqueness, name and columns.
 */
using System;
using System.Linq;

namespace Peach.Entity.Framework.Core.Core
{
    [Serializable]
    public class SchemaIndex
    {
        public string Name { get; set; }
        public string[] Columns { get; set; } = Array.Empty<string>();
        public bool IsUnique { get; set; }
        public string? Filter { get; set; }
        public string[]? Include { get; set; }
        public bool IsClustered { get; set; }

        public override string ToString()
        {
            // Example: IsUnique true, Name "IX_A", Columns ["A","B"] gives "UNIQUE INDEX IX_A (A,
            // B)". Null Columns gives "()".
            return $"{(IsUnique ? "UNIQUE " : "")}INDEX {Name} ({string.Join(", ", Columns ?? Array.Empty<string>())})";
        }
    }
}
