// Replacement for the outside Privobex.Web library: adding several CSS classes at once.
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public static class ClassListExtensions
    {
        /// <summary>Adds each class name that the list does not have yet.</summary>
        public static void AddRange(this List<string> classes, params string[] classNames)
        {
            foreach (var name in classNames)
            {
                if (!string.IsNullOrEmpty(name) && !classes.Contains(name))
                    classes.Add(name);
            }
        }
    }
}
