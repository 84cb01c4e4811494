// Replacement for the outside Privobex.Web library: handler properties bound from the query
// string and the form (query first), and URLs built from a handler type's canonical URL. An array
// is written as its items, comma-separated.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using Privobex.Web.PageFree;

namespace Privobex.Web.HttpArgs
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class QueryStringArgumentAttribute : Attribute
    {
        public QueryStringArgumentAttribute()
        {
        }
        public QueryStringArgumentAttribute(string name) => this.Name = name;

        /// <summary>The argument's name; the property name when null.</summary>
        public string Name { get; set; }
        public bool IsOptional { get; set; }

        /// <summary>Turns the text value into the property's type.</summary>
        public virtual object ConvertValue(string value, Type type) => this.ConvertFromString(type, value);
        public virtual string FormatValue(object value) => this.ConvertToString(value);
        /// <summary>The conversions an argument type of the application overrides (IdArgs).</summary>
        protected virtual object ConvertFromString(Type targetType, string value) => HttpArgumentProvider.ConvertValue(value, targetType);
        protected virtual string ConvertToString(object value) => HttpArgumentProvider.FormatValue(value);
    }

    /// <summary>A bool written as Y or N.</summary>
    public sealed class YNQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        public override object ConvertValue(string value, Type type)
        {
            bool b = value.Equals("Y", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase);
            return b;
        }
        public override string FormatValue(object value) => value is bool b ? (b ? "Y" : "N") : base.FormatValue(value);
    }

    /// <summary>A Type written by its assembly-qualified name.</summary>
    public sealed class QualifiedTypeQueryStringArgumentAttribute : QueryStringArgumentAttribute
    {
        public override object ConvertValue(string value, Type type) => Type.GetType(value, true);
        public override string FormatValue(object value) => value is Type t ? t.AssemblyQualifiedName : base.FormatValue(value);
    }

    public static class HttpArgumentProvider
    {
        /// <summary>The type's canonical URL with the given arguments as its query string (nulls left out).</summary>
        public static string BuildUrl<T>(params KeyValuePair<string, object>[] args) => BuildUrl(typeof(T), args);

        public static string BuildUrl(Type type, params KeyValuePair<string, object>[] args)
        {
            var url = PageFreeHandler.GetCanonicalUrl(type) ?? throw new InvalidOperationException(type.FullName + " has no canonical URL.");
            var sb = new StringBuilder(url);
            bool first = !url.Contains("?");
            foreach (var arg in args ?? new KeyValuePair<string, object>[0])
            {
                if (arg.Value == null)
                    continue;
                var attr = type.GetProperty(arg.Key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetCustomAttribute<QueryStringArgumentAttribute>(true);
                var name = attr?.Name ?? arg.Key;
                var value = attr != null ? attr.FormatValue(arg.Value) : FormatValue(arg.Value);
                sb.Append(first ? '?' : '&').Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value ?? ""));
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sets the handler's [QueryStringArgument] properties from the query string, else the
        /// form. A missing argument that is not optional is a 400 error.
        /// </summary>
        public static void InitializeArguments(object handler, HttpContext context)
        {
            if (handler == null || context == null)
                return;
            foreach (var p in handler.GetType().GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                var attr = p.GetCustomAttribute<QueryStringArgumentAttribute>(true);
                if (attr == null || !p.CanWrite)
                    continue;
                var name = attr.Name ?? p.Name;
                var raw = context.Request.QueryString[name] ?? context.Request.Form[name];
                if (string.IsNullOrEmpty(raw))
                {
                    if (!attr.IsOptional)
                        throw new HttpException(400, "The argument " + name + " is required.");
                    continue;
                }
                object value;
                try
                {
                    value = attr.ConvertValue(raw, p.PropertyType);
                }
                catch (Exception ex) when (!(ex is HttpException))
                {
                    throw new HttpException(400, "The argument " + name + " is not valid: " + ex.Message);
                }
                p.SetValue(handler, value);
            }
        }

        internal static object ConvertValue(string value, Type type)
        {
            if (type == typeof(string))
                return value;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t.IsArray)
            {
                // the items, comma-separated (as FormatValue writes them, or as the argument given more than once reads)
                var items = value.Split(',');
                var array = Array.CreateInstance(t.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++)
                    array.SetValue(ConvertValue(items[i], t.GetElementType()), i);
                return array;
            }
            if (t.IsEnum)
                return Enum.Parse(t, value, true);
            if (t == typeof(bool))
                return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "Y" || value == "1" || value == "on";
            if (t.IsPrimitive || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(Guid))
                return t == typeof(Guid) ? Guid.Parse(value) : Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
            // a type made from an int (an id)
            var ctor = t.GetConstructor(new[] { typeof(int) });
            if (ctor != null)
                return ctor.Invoke(new object[] { int.Parse(value, System.Globalization.CultureInfo.InvariantCulture) });
            return Convert.ChangeType(value, t, System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string FormatValue(object value)
        {
            switch (value)
            {
                case null: return null;
                case bool b: return b ? "true" : "false";
                case IFormattable f: return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
                case Array a: return string.Join(",", a.Cast<object>().Select(FormatValue));
                default: return value.ToString();
            }
        }
    }
}
