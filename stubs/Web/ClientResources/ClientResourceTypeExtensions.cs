// Replacement for the outside Privobex.Web library: where a class's own client files are served.
using System;

namespace Privobex.Web.ClientResources
{
    public static class ClientResourceTypeExtensions
    {
        /// <summary>
        /// The URL path of the type's own files without their extension, from its name below its
        /// assembly's root namespace, in lower case: for
        /// Privobex.BuildMaster.Web.WebApplication.Pages.Administration.AllSettingsPage,
        /// "/pages/administration/allsettingspage.cs" (+ ".js", ".css", ".html").
        /// </summary>
        public static string GetResourcePath(this Type type)
        {
            var root = type.Assembly.GetName().Name + ".";
            var name = type.FullName.Replace('+', '.');
            if (name.StartsWith(root, StringComparison.Ordinal))
                name = name.Substring(root.Length);
            return "/" + name.Replace('.', '/').ToLowerInvariant() + ".cs";
        }
    }
}
