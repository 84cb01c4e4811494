// Replacement for the outside Privobex.Web library: the handler factory (registered in
// Web.config) that asks the registered handlers in order, and the URLs of [AjaxMethod] methods:
// /0x44/{assembly name}/{declaring type}/{method}, answered by a POST; it serves the framework's own
// controls' files (/privobex/web/...) itself.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Privobex.Web.Handlers
{
    public sealed class DynamicHttpHandling : IHttpHandlerFactory
    {
        public const string DelegateUrlPrefix = "/0x44/";

        private static readonly List<Func<GetHandlerParams, IHttpHandler>> handlers = new List<Func<GetHandlerParams, IHttpHandler>>();
        private static readonly ConcurrentDictionary<string, Assembly> delegateAssemblies = new ConcurrentDictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        public static void AddDelegateHandlingAssembly(Assembly assembly) => delegateAssemblies[assembly.GetName().Name] = assembly;

        public static void AddHandler(Handler handler) => AddHandler(_ => true, handler.GetHttpHandler);
        public static void AddHandler(Func<GetHandlerParams, bool> predicate, Handler handler) => AddHandler(predicate, handler.GetHttpHandler);
        public static void AddHandler(Func<GetHandlerParams, bool> predicate, Func<GetHandlerParams, IHttpHandler> getHandler)
        {
            lock (handlers)
                handlers.Add(args => predicate(args) ? getHandler(args) : null);
        }

        /// <summary>The URL that calls the [AjaxMethod] method by a POST (its result as JSON).</summary>
        public static string GetJavascriptDataUrl(Delegate method)
        {
            var m = method.Method;
            return DelegateUrlPrefix + m.DeclaringType.Assembly.GetName().Name + "/" + Uri.EscapeDataString(m.DeclaringType.FullName) + "/" + m.Name;
        }

        /// <summary>The URL that calls the [AjaxMethod] method, which handles the request itself through its HttpContext.</summary>
        public static string GetProcessRequestDelegateUrl(Action<HttpContext> method) => GetJavascriptDataUrl(method);

        /// <summary>The handler for a request: a delegate URL's method, a file of the framework's own controls, else the first registered handler that answers.</summary>
        public static IHttpHandler GetHandler(GetHandlerParams args)
        {
            if (args.Url.StartsWith(DelegateUrlPrefix, StringComparison.OrdinalIgnoreCase))
            {
                var h = GetDelegateHandler(args.Url);
                if (h != null)
                    return h;
            }
            // the side-by-side files of the framework's own controls (GetResourcePath: /privobex/web/...), shipped in the web folder
            if (args.Url.StartsWith("/privobex/web/", StringComparison.OrdinalIgnoreCase) && new ClientResourceHandler(typeof(DynamicHttpHandling).Assembly, (string)null).GetHttpHandler(args) is IHttpHandler file)
                return file;

            Func<GetHandlerParams, IHttpHandler>[] list;
            lock (handlers)
                list = handlers.ToArray();
            foreach (var h in list)
            {
                var handler = h(args);
                if (handler != null)
                    return handler;
            }
            return null;
        }

        private static IHttpHandler GetDelegateHandler(string url)
        {
            var parts = url.Substring(DelegateUrlPrefix.Length).Split('/');
            if (parts.Length != 3 || !delegateAssemblies.TryGetValue(parts[0], out var assembly))
                return null;
            var type = assembly.GetType(Uri.UnescapeDataString(parts[1]), false);
            var method = type?.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == parts[2] && m.IsDefined(typeof(AjaxMethodAttribute)));
            return method == null ? null : new DelegateHttpHandler(method);
        }

        IHttpHandler IHttpHandlerFactory.GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            return GetHandler(new GetHandlerParams(context, requestType, context.Request.Url.AbsolutePath, pathTranslated));
        }

        void IHttpHandlerFactory.ReleaseHandler(IHttpHandler handler)
        {
        }
    }
}
