using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>ConfigurationFileInstances.TransformType_Code of a template: how instances are made from it.</summary>
    public sealed class ConfigurationFileTransformTypeCodes : DomainBase
    {
        /// <summary>The template's &lt;%key%&gt; markers take the values of the instance's "key=value" lines.</summary>
        public const string KeyValuePairs = "K";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(KeyValuePairs, "Key-Value Pairs")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);
    }
}
