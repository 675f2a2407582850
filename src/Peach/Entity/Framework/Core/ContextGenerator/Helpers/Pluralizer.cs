using System.Collections.Generic;
using System.Linq;

namespace Peach.Entity.Framework.Core.ContextGenerator.Helpers
{
    /// <summary>
    /// Gives the English plural of a name, for the names of generated collections. The first rule
    /// whose pattern matches the end of the word is applied; a word written in capitals keeps them.
    /// </summary>
    public static class Pluralizer
    {
        static readonly List<Plural> Rules = new List<Plural>
        {
            new Plural("(x|ch|ss|sh|zz)$", "$1es"),
            new Plural("([^aeiouy]|qu)y$", "$1ies"),
            new Plural("(?:([^f])fe|([lr])f)$", "$1$2ves"),
            new Plural("(bus|alias|status)$", "$1es"),
            new Plural("(s)$", "$1"),
            new Plural("$", "s")
        };

        public static string Pluralize(this string word)
        {
            if (string.IsNullOrEmpty(word))
                return word;
            var rule = Rules.First(r => r.FindPattern.IsMatch(word));
            var plural = rule.FindPattern.Replace(word, rule.ReplacePattern);
            return word.Any(char.IsLetter) && word == word.ToUpperInvariant() ? plural.ToUpperInvariant() : plural;
        }
    }
}
