using System.Collections.ObjectModel;

namespace PeachEntityFramework.Core
{
    /// <summary>
    /// The SQL of a query and the named values its parameters take.
    /// </summary>
    public class QueryText
    {
        public string CommandText { get; set; }

        public ReadOnlyCollection<NamedValueExpression> Parameters { get; set; }

        public override string ToString()
        {
            return CommandText;
        }
    }
}
