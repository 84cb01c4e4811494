/*
 * Maps the one-letter editor codes of a configuration file instance to display names; for example,
 * GetName("K") gives "Key-Value Pairs".
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>ConfigurationFileInstances.EditorType_Code: how an instance's text is edited.</summary>
    public sealed class ConfigurationFileInstanceEditorTypes : DomainBase
    {
        public const string Text = "T";
        public const string KeyValuePairs = "K";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Text, "Text"),
            new KeyValuePair<string, string>(KeyValuePairs, "Key-Value Pairs")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        /// <summary>
        /// An unknown code comes back unchanged, so GetName("X") returns "X"; the match is
        /// case-sensitive.
        /// </summary>
        public static string GetName(string code) => GetName(values, code);
    }
}
