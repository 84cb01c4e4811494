// Replacement for the outside Privobex.IO library: the small file system types the project uses.
using System;

namespace Privobex.IO
{
    /// <summary>
    /// Path helpers that accept both / and \ separators, whatever the machine.
    /// </summary>
    public static class PathEx
    {
        public static string GetFileName(string path)
        {
            if (path == null)
                return null;

            var trimmed = path.TrimEnd('/', '\\');
            if (trimmed.Length == 0)
                return path;

            int index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }
        public static string GetDirectoryName(string path)
        {
            if (path == null)
                return null;

            var trimmed = path.TrimEnd('/', '\\');
            int index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
            if (index < 0)
                return null;
            if (index == 0)
                return trimmed.Substring(0, 1);
            return trimmed.Substring(0, index);
        }
    }
}
