// Replacement for the outside Privobex.Web library: [AjaxMethod] static methods, called by a
// POST (or a GET: pages link to some) to their URL (DynamicHttpHandling.GetJavascriptDataUrl). Parameters are
// filled from the form or query (by name, or arg0, arg1, ... in order; HttpContext gets the request); a returned
// value is written as JSON, a Task is awaited.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;

namespace Privobex.Web.Handlers
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class AjaxMethodAttribute : Attribute
    {
    }

    /// <summary>A handler that runs one method (the module checks the method's attributes).</summary>
    public interface IDelegatingHttpHandler : IHttpHandler
    {
        MethodInfo Method { get; }
    }

    public static class Ajax
    {
        public static string GetUrl(Delegate method) => DynamicHttpHandling.GetJavascriptDataUrl(method);
        public static string GetUrl(Func<HttpContext, Task> method) => DynamicHttpHandling.GetJavascriptDataUrl(method);
        public static string GetUrl(Action<HttpContext> method) => DynamicHttpHandling.GetJavascriptDataUrl(method);
    }

    internal sealed class DelegateHttpHandler : HttpTaskAsyncHandler, IDelegatingHttpHandler
    {
        public DelegateHttpHandler(MethodInfo method) => this.Method = method;

        public MethodInfo Method { get; }

        public override Task ProcessRequestAsync(HttpContext context) => HttpContextFlow.Run(context, () => this.ProcessRequestCoreAsync(context));

        private async Task ProcessRequestCoreAsync(HttpContext context)
        {
            var parameters = this.Method.GetParameters();
            var args = new object[parameters.Length];
            int position = 0;
            foreach (var p in parameters)
            {
                if (p.ParameterType == typeof(HttpContext))
                {
                    args[p.Position] = context;
                    continue;
                }
                var raw = context.Request.Form[p.Name] ?? context.Request.Form["arg" + position] ?? context.Request.QueryString[p.Name];
                position++;
                args[p.Position] = ConvertArgument(raw, p);
            }

            object result;
            try
            {
                result = this.Method.Invoke(null, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                if (this.Method.IsDefined(typeof(WriteExceptionsAsTextAttribute), false))
                {
                    context.Response.StatusCode = 500;
                    context.Response.ContentType = "text/plain";
                    context.Response.Write(ex.InnerException.Message);
                    return;
                }
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }

            if (result is Task task)
            {
                await task;
                var resultProperty = task.GetType().GetProperty("Result");
                result = task.GetType().IsGenericType && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue(task) : null;
            }

            if (this.Method.ReturnType != typeof(void) && this.Method.ReturnType != typeof(Task))
            {
                context.Response.ContentType = "application/json";
                context.Response.Write(JsonConvert.SerializeObject(result));
            }
        }

        private static object ConvertArgument(string raw, ParameterInfo p)
        {
            if (raw == null || raw.Length == 0 && p.ParameterType != typeof(string))
                return p.HasDefaultValue ? p.DefaultValue : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null);
            if (p.ParameterType == typeof(string))
                return raw;
            if (p.ParameterType == typeof(object))
            {
                try { return JsonConvert.DeserializeObject(raw); }
                catch (JsonException) { return raw; }
            }
            var type = Nullable.GetUnderlyingType(p.ParameterType) ?? p.ParameterType;
            if (type.IsEnum)
                return Enum.Parse(type, raw, true);
            if (type == typeof(bool))
                return raw == "on" || raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "Y";
            if (type.IsPrimitive || type == typeof(decimal) || type == typeof(DateTime))
                return Convert.ChangeType(raw, type, System.Globalization.CultureInfo.InvariantCulture);
            return JsonConvert.DeserializeObject(raw, p.ParameterType);
        }
    }
}
