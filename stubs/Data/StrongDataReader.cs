// Replacement for the outside Privobex.Data library: maps the rows of a result to objects, each
// column to the property of the same name (any case); "Y"/"N" columns fill bool properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Privobex.Data
{
    public static class StrongDataReader
    {
        /// <summary>The result's rows as <typeparamref name="T"/>; the result is closed once read.</summary>
        public static IEnumerable<T> Read<T>(DatabaseResult result) where T : new()
        {
            var rows = new List<T>();
            using (result)
            {
                var reader = result.Reader;
                var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite)
                    .ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
                var columns = Enumerable.Range(0, reader.FieldCount)
                    .Select(i => (index: i, property: properties.TryGetValue(reader.GetName(i), out var p) ? p : null))
                    .Where(c => c.property != null)
                    .ToList();

                while (reader.Read())
                {
                    var row = new T();
                    foreach (var (index, property) in columns)
                        property.SetValue(row, Convert(reader.IsDBNull(index) ? null : reader.GetValue(index), property.PropertyType));
                    rows.Add(row);
                }
            }
            return rows;
        }

        private static object Convert(object value, Type type)
        {
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null)
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            if (target.IsInstanceOfType(value))
                return value;
            if (target == typeof(bool) && value is string s)
                return string.Equals(s.Trim(), "Y", StringComparison.OrdinalIgnoreCase);
            if (target == typeof(YNIndicator))
                return (YNIndicator)value.ToString();
            if (target.IsEnum)
                return Enum.ToObject(target, value);
            return System.Convert.ChangeType(value, target, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
