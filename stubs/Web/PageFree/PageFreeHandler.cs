// Replacement for the outside Privobex.Web library: routes a request path to a handler type of
// an assembly by its [CanonicalUrl], [AlternateUrl] or [RegexUrl] (case-insensitive), makes the
// handler and binds its arguments (regex groups, query string, form).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;

namespace Privobex.Web.PageFree
{
    public class PageFreeHandler : Handler
    {
        private static readonly ConcurrentDictionary<Assembly, Route[]> routes = new ConcurrentDictionary<Assembly, Route[]>();
        private readonly Route[] assemblyRoutes;

        public PageFreeHandler(Assembly assembly)
        {
            this.assemblyRoutes = routes.GetOrAdd(assembly, LoadRoutes);
        }

        public override IHttpHandler GetHttpHandler(GetHandlerParams args)
        {
            var path = args.Url;
            if (path.Length > 1 && path.EndsWith("/"))
                path = path.TrimEnd('/');

            foreach (var route in this.assemblyRoutes)
            {
                Match match = null;
                if (route.Path != null)
                {
                    if (!string.Equals(route.Path, path, StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                else
                {
                    match = route.Regex.Match(path);
                    if (!match.Success)
                        continue;
                }

                // an alternate URL that redirects sends the browser to the canonical one
                if (route.Alternate != null && route.Alternate.RedirectType != RedirectType.None && GetCanonicalUrl(route.Type) is string canonical)
                    return new RedirectHandler(canonical, route.Alternate.RedirectType == RedirectType.Permanent, route.Alternate.CopyQueryString);

                var handler = (IHttpHandler)Activator.CreateInstance(route.Type, true);
                if (match != null)
                    BindGroups(handler, route.Regex, match);
                if (args.Context != null)
                    HttpArgumentProvider.InitializeArguments(handler, args.Context);
                return handler;
            }
            return null;
        }

        /// <summary>The URL BuildUrl writes for a handler type: canonical URL, else the regex route's root URL.</summary>
        public static string GetCanonicalUrl(Type type)
        {
            return type.GetCustomAttribute<CanonicalUrlAttribute>()?.Url ?? type.GetCustomAttribute<RegexUrlAttribute>(true)?.RootUrl;
        }

        private static void BindGroups(object handler, Regex regex, Match match)
        {
            foreach (var name in regex.GetGroupNames())
            {
                if (int.TryParse(name, out _) || !match.Groups[name].Success)
                    continue;
                var p = handler.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p == null || !p.CanWrite)
                    continue;
                try
                {
                    p.SetValue(handler, HttpArgumentProvider.ConvertValue(match.Groups[name].Value, p.PropertyType));
                }
                catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
                {
                    throw new HttpException(400, "The URL part " + name + " is not valid.");
                }
            }
        }

        private static Route[] LoadRoutes(Assembly assembly)
        {
            var list = new List<Route>();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            foreach (var type in types.Where(t => !t.IsAbstract && typeof(IHttpHandler).IsAssignableFrom(t)))
            {
                var canonical = type.GetCustomAttribute<CanonicalUrlAttribute>();
                if (canonical != null)
                    list.Add(new Route(type, canonical.Url, null));
                foreach (var alternate in type.GetCustomAttributes<AlternateUrlAttribute>())
                    list.Add(new Route(type, alternate.Url, null) { Alternate = alternate });
                var regexUrl = type.GetCustomAttribute<RegexUrlAttribute>(true);
                if (regexUrl != null)
                {
                    if (regexUrl.RootUrl != null)
                        list.Add(new Route(type, regexUrl.RootUrl, null));
                    if (regexUrl.FullExpression != null)
                        list.Add(new Route(type, null, new Regex(regexUrl.FullExpression, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)));
                }
            }

            // plain paths before expressions
            return list.OrderBy(r => r.Path == null ? 1 : 0).ToArray();
        }

        private sealed class Route
        {
            public Route(Type type, string path, Regex regex)
            {
                this.Type = type;
                this.Path = path == null || path == "/" ? path : path.TrimEnd('/');
                this.Regex = regex;
            }

            public Type Type { get; }
            public string Path { get; }
            public Regex Regex { get; }
            /// <summary>The [AlternateUrl] of the route, when it is one.</summary>
            public AlternateUrlAttribute Alternate { get; set; }
        }
    }
}
