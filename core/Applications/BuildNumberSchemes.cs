using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>
    /// The build number schemes an application can have: sequential per release, sequential per
    /// application (Unique), or date-based.
    /// </summary>
    public static class BuildNumberSchemes
    {
        public const string Sequential = "Sequential";
        public const string Unique = "Unique";
        public const string DateTimeBased = "DateTimeBased";

        public static IEnumerable<string> GetValues() => new[] { Sequential, Unique, DateTimeBased };

        /// <exception cref="ArgumentException"><paramref name="schemeName"/> is not a scheme's name.</exception>
        public static void Validate(string schemeName)
        {
            if (!GetValues().Contains(schemeName, StringComparer.OrdinalIgnoreCase))
                throw new ArgumentException($"\"{schemeName}\" is not a build number scheme.", nameof(schemeName));
        }
    }
}
