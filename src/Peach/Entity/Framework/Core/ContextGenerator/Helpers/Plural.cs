/*
 * Holds one pluralisation rule: a case-insensitive regex paired with its replacement text.
 */
using System.Text.RegularExpressions;

namespace Peach.Entity.Framework.Core.ContextGenerator.Helpers
{
    internal class Plural
    {
        public Regex FindPattern { get; set; }

        public string ReplacePattern { get; set; }

        public Plural(string findPattern, string replacePattern)
        {
            FindPattern = new Regex(findPattern, RegexOptions.IgnoreCase);
            ReplacePattern = replacePattern;
        }
    }
}
