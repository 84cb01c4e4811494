/*
 * Lists the codes of a build's status with their display names. Every code here is also its own
 * name, so GetName returns a known code unchanged and any other string as given.
 */
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Data.Domains
{
    /// <summary>The statuses of a build (Builds.BuildStatus_Code, shown by name).</summary>
    public sealed class BuildStatus : DomainBase
    {
        public const string Active = "Active";
        public const string Deployed = "Deployed";
        public const string Rejected = "Rejected";

        private static readonly KeyValuePair<string, string>[] values =
        {
            new KeyValuePair<string, string>(Active, "Active"),
            new KeyValuePair<string, string>(Deployed, "Deployed"),
            new KeyValuePair<string, string>(Rejected, "Rejected")
        };

        /// <summary>
        /// Yields the codes lazily, in declaration order: Active, Deployed, Rejected.
        /// </summary>
        public static IEnumerable<string> GetValues() => values.Select(v => v.Key);
        public static string GetName(string value) => GetName(values, value);
        /// <summary>
        /// Builds a new array on each call, so callers may change it freely.
        /// </summary>
        public static string[] ToArray() => GetValues().ToArray();
    }
}
