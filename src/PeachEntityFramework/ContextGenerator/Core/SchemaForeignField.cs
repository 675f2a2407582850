/*
 * Holds a property name with a table name and schema as three settable strings, and is marked
 * serializable.
 */
using System;

namespace PeachEntityFramework.ContextGenerator.Core
{
    [Serializable]
    public class SchemaForeignField
    {
        /// <summary>
        /// Leaves all three properties null.
        /// </summary>
        public SchemaForeignField() { }

        /// <summary>
        /// Sets only TableName, so PropertyName and TableSchema stay null.
        /// </summary>
        public SchemaForeignField(string TableName)
        {
            this.TableName = TableName;
        }

        public string PropertyName { get; set; }

        public string TableName { get; set; }

        public string TableSchema { get; set; }
    }
}
