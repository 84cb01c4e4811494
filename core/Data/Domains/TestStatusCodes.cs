/*
 * Maps the one-letter result codes of a unit test to display names; for example, GetName("F")
 * gives "Failed".
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>The results of a unit test (BuildTestResults.TestStatus_Code).</summary>
    public sealed class TestStatusCodes : DomainBase
    {
        public const string Passed = "P";
        public const string Failed = "F";
        public const string Inconclusive = "I";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Passed, "Passed"),
            new KeyValuePair<string, string>(Failed, "Failed"),
            new KeyValuePair<string, string>(Inconclusive, "Inconclusive")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        /// <summary>
        /// Any other string, such as a lower-case "p", is returned unchanged rather than rejected.
        /// </summary>
        public static string GetName(string value) => GetName(values, value);
    }
}
