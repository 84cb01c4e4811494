/*
 * Maps the one-letter purge codes of a retention policy to display names. Unlike the other code
 * lists here, it can also reject a code that is not one of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>RetentionPolicies.PurgeType_Code: what a retention policy purges.</summary>
    public sealed class RetentionPolicyTypeCodes : DomainBase
    {
        /// <summary>
        /// Logs shows as "Execution Logs", the one name here that differs from its constant's name.
        /// </summary>
        public const string Logs = "L";
        public const string Builds = "B";
        public const string Releases = "R";
        public const string Artifacts = "A";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Logs, "Execution Logs"),
            new KeyValuePair<string, string>(Builds, "Builds"),
            new KeyValuePair<string, string>(Releases, "Releases"),
            new KeyValuePair<string, string>(Artifacts, "Artifacts")
        };

        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string code) => GetName(values, code);

        /// <summary>Throws when <paramref name="code"/> is not a purge type.</summary>
        public static void Validate(string code)
        {
            // Uses the same ordinal, case-sensitive match as GetName, so "l" or null throws; a
            // null code leaves the message ending at "Invalid purge type: ".
            if (!values.Any(v => v.Key == code))
                throw new ArgumentOutOfRangeException(nameof(code), "Invalid purge type: " + code);
        }
    }
}
