// Replacement for the outside Privobex.IO library: the small file system types the project uses.
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Privobex.IO
{
    /// <summary>
    /// Which entries of a directory listing to take: include masks ("*" and "?" wildcards) applied to
    /// the names directly in the directory; <see cref="Default"/> takes every entry.
    /// </summary>
    public sealed class MaskingContext
    {
        public MaskingContext(params string[] includes)
        {
            this.Includes = includes?.Length > 0 ? includes : new[] { "*" };
        }

        public static MaskingContext Default { get; } = new MaskingContext();

        public string[] Includes { get; }

        public bool IsMatch(string name) => this.Includes.Any(m => Regex.IsMatch(name ?? string.Empty, "^" + Regex.Escape(m).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));
    }
}
