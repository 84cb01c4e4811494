// Replacement for the outside Privobex.Web library: finds a file of the web folder by its URL path.
// IIS finds files in any letter case; so does this, since pages name the same folder as
// "/Resources/..." and "/resources/...".
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace Privobex.Web
{
    public static class WebFiles
    {
        /// <summary>The web folder when no ASP.NET application is hosted (pages rendered by tests).</summary>
        public static string Root { get; set; }

        /// <summary>The full path of the file at the URL path (any letter case), or null.</summary>
        public static string Find(string urlPath)
        {
            var root = HostingEnvironment.ApplicationPhysicalPath ?? Root;
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(urlPath))
                return null;

            var parts = urlPath.Split('?')[0].Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts.Any(p => p == ".." || p == "."))
                return null;

            var path = root;
            for (int i = 0; i < parts.Length; i++)
            {
                var name = HttpUtility.UrlDecode(parts[i]);
                var exact = Path.Combine(path, name);
                bool last = i == parts.Length - 1;
                if (last ? File.Exists(exact) : Directory.Exists(exact))
                {
                    path = exact;
                    continue;
                }
                if (!Directory.Exists(path))
                    return null;
                var match = (last ? Directory.EnumerateFiles(path) : Directory.EnumerateDirectories(path))
                    .FirstOrDefault(p => string.Equals(Path.GetFileName(p), name, StringComparison.OrdinalIgnoreCase));
                if (match == null)
                    return null;
                path = match;
            }
            return path;
        }
    }
}
