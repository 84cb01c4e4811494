using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Privobex.BuildMaster.Configuration
{
    /// <summary>
    /// A setting of <see cref="BuildMasterConfig"/>: a static read/write property of one of its nested
    /// section classes, named "Section.Property" as the configuration table stores it.
    /// </summary>
    public sealed class AllSettings
    {
        private AllSettings(PropertyInfo property)
        {
            this.Property = property;
            this.Scope = property.DeclaringType.Name;
        }

        /// <summary>The section of the setting (Web, Service, Proxy...).</summary>
        public string Scope { get; }
        public PropertyInfo Property { get; }
        public string Name => this.Scope + "." + this.Property.Name;
        /// <summary>Hidden settings are listed only when all are asked for.</summary>
        public bool Hidden => this.Property.GetCustomAttribute<BrowsableAttribute>()?.Browsable == false;
        public string Description => this.Property.GetCustomAttribute<DescriptionAttribute>()?.Description;

        /// <summary>
        /// The setting's value; set converts a string (a list: one item a line) or any other value to
        /// the property's type and stores it.
        /// </summary>
        public object Value
        {
            get => this.Property.GetValue(null);
            set => this.Property.SetValue(null, this.Convert(value));
        }

        /// <summary>The settings; <paramref name="showAll"/> includes the hidden ones.</summary>
        public static IEnumerable<AllSettings> GetAllSettings(bool showAll)
        {
            return from section in typeof(BuildMasterConfig).GetNestedTypes(BindingFlags.Public)
                   from property in section.GetProperties(BindingFlags.Public | BindingFlags.Static)
                   where property.CanRead && property.CanWrite
                   let setting = new AllSettings(property)
                   where showAll || !setting.Hidden
                   select setting;
        }

        /// <summary>The setting named "Section.Property" (any case), or null.</summary>
        public static AllSettings GetSetting(string name)
        {
            return GetAllSettings(true).FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>What the settings page shows of the setting.</summary>
        public object ToModel()
        {
            var type = Nullable.GetUnderlyingType(this.Property.PropertyType) ?? this.Property.PropertyType;
            var value = this.Value;
            return new
            {
                name = this.Name,
                scope = this.Scope,
                description = this.Description,
                type = type == typeof(bool) ? "boolean"
                    : type == typeof(string[]) ? "list"
                    : type == typeof(string) ? "string"
                    : "number",
                value = value is string[] list ? string.Join(Environment.NewLine, list) : value
            };
        }

        private object Convert(object value)
        {
            var propertyType = this.Property.PropertyType;
            var type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (value == null || (value is string s && s == "" && type != typeof(string)))
                return propertyType.IsValueType && Nullable.GetUnderlyingType(propertyType) == null ? Activator.CreateInstance(propertyType) : null;
            if (type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string[]))
            {
                if (value is IEnumerable items && !(value is string))
                    return items.Cast<object>().Select(i => i?.ToString()).ToArray();
                return value.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            }
            if (value is string text)
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            return System.Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
