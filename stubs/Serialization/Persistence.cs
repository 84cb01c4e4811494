using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    /// <summary>
    /// Persisted object XML: an element named by the object's type full name, with its assembly's
    /// name in an Assembly attribute, holding a Properties element. Each public read/write property
    /// of a simple type (string, number, bool, enum, date, Guid...) is an attribute of Properties;
    /// a list of simple values is a child element with one Item a value; any other object is a child
    /// element holding that object's own persisted XML. Null values are left out. A SecureString is an
    /// attribute holding it encrypted (see <see cref="Privobex.Security.EncryptionKey"/>), never its clear text.
    /// Example: &lt;Ns.Type Assembly="Asm"&gt;&lt;Properties Name="x" /&gt;&lt;/Ns.Type&gt;.
    /// </summary>
    public static class Persistence
    {
        public static string SerializeToPersistedObjectXml(this object obj)
        {
            if (obj == null)
                throw new ArgumentNullException(nameof(obj));

            return ToElement(obj).ToString(SaveOptions.DisableFormatting);
        }

        public static T DeserializeFromPersistedObjectXml<T>(this string xml, bool throwIfUnknownType = false)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return default;

            var value = FromElement(XElement.Parse(xml), throwIfUnknownType);
            if (value == null)
                return default;
            if (!(value is T result))
                throw new InvalidCastException($"Persisted object of type {value.GetType().FullName} is not a {typeof(T).FullName}.");
            return result;
        }

        /// <summary>True when the XML is a persisted object of exactly type <typeparamref name="T"/> (not a derived type).</summary>
        public static bool IsExactType<T>(this string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return false;
            try
            {
                return XElement.Parse(xml).Name.LocalName == typeof(T).FullName;
            }
            catch (System.Xml.XmlException)
            {
                return false;
            }
        }

        public static bool TryDeserializeFromPersistedObjectXml<T>(string xml, out T value, bool throwIfUnknownType = false)
        {
            try
            {
                value = DeserializeFromPersistedObjectXml<T>(xml, throwIfUnknownType);
                return value != null;
            }
            catch (Exception)
            {
                value = default;
                return false;
            }
        }

        private static XElement ToElement(object obj)
        {
            var type = obj.GetType();
            var properties = new XElement("Properties");
            foreach (var prop in GetPersistedProperties(type))
            {
                var value = prop.GetValue(obj);
                if (value == null)
                    continue;

                if (IsSimple(prop.PropertyType))
                    properties.SetAttributeValue(prop.Name, ToText(value));
                else if (GetItemType(prop.PropertyType) is Type itemType && IsSimple(itemType))
                    properties.Add(new XElement(prop.Name, ((IEnumerable)value).Cast<object>().Select(i => new XElement("Item", i == null ? null : ToText(i)))));
                else
                    properties.Add(new XElement(prop.Name, ToElement(value)));
            }

            return new XElement(type.FullName, new XAttribute("Assembly", type.Assembly.GetName().Name), properties);
        }

        private static object FromElement(XElement element, bool throwIfUnknownType)
        {
            var typeName = element.Name.LocalName;
            var assemblyName = (string)element.Attribute("Assembly");
            var type = FindType(typeName, assemblyName);
            if (type == null)
            {
                if (throwIfUnknownType)
                    throw new InvalidOperationException($"Type {typeName} ({assemblyName}) was not found.");
                return null;
            }

            var obj = Activator.CreateInstance(type, true);
            var properties = element.Element("Properties");
            if (properties == null)
                return obj;

            foreach (var prop in GetPersistedProperties(type))
            {
                if (IsSimple(prop.PropertyType))
                {
                    var attr = properties.Attribute(prop.Name);
                    if (attr != null)
                        prop.SetValue(obj, FromText(attr.Value, prop.PropertyType));
                    continue;
                }

                var child = properties.Element(prop.Name);
                if (child == null)
                    continue;

                var itemType = GetItemType(prop.PropertyType);
                if (itemType != null && IsSimple(itemType))
                {
                    var items = child.Elements("Item").Select(i => i.IsEmpty && !IsNonNullable(itemType) ? null : FromText(i.Value, itemType)).ToList();
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(itemType));
                    foreach (var item in items)
                        list.Add(item);
                    if (prop.PropertyType.IsArray)
                    {
                        var array = Array.CreateInstance(itemType, list.Count);
                        list.CopyTo(array, 0);
                        prop.SetValue(obj, array);
                    }
                    else
                    {
                        prop.SetValue(obj, list);
                    }
                }
                else if (child.Elements().FirstOrDefault() is XElement nested)
                {
                    prop.SetValue(obj, FromElement(nested, throwIfUnknownType));
                }
            }

            return obj;
        }

        /// <summary>The properties of <paramref name="type"/> that are persisted; with <paramref name="declaredOnly"/>, only those the type itself declares.</summary>
        public static IEnumerable<PropertyInfo> GetPersistentProperties(Type type, bool declaredOnly) =>
            GetPersistedProperties(type).Where(p => !declaredOnly || p.DeclaringType == type);

        private static IEnumerable<PropertyInfo> GetPersistedProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null);
        }

        private static Type FindType(string fullName, string assemblyName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var type = assemblies.Where(a => assemblyName == null || a.GetName().Name == assemblyName)
                .Select(a => a.GetType(fullName, false))
                .FirstOrDefault(t => t != null);
            if (type == null && assemblyName != null)
            {
                try
                {
                    type = Type.GetType(fullName + ", " + assemblyName, false);
                }
                catch (Exception)
                {
                }
            }
            return type;
        }

        private static bool IsNonNullable(Type type) => type.IsValueType && Nullable.GetUnderlyingType(type) == null;

        private static bool IsSimple(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(System.Security.SecureString);
        }

        private static Type GetItemType(Type type)
        {
            if (type == typeof(string))
                return null;
            if (type.IsArray)
                return type.GetElementType();
            if (type.IsGenericType && type.GetGenericArguments().Length == 1 && typeof(IEnumerable).IsAssignableFrom(type)
                && type.IsAssignableFrom(typeof(List<>).MakeGenericType(type.GetGenericArguments()[0])))
                return type.GetGenericArguments()[0];
            return null;
        }

        private static string ToText(object value)
        {
            if (value is DateTime date)
                return date.ToString("o");
            if (value is System.Security.SecureString secret)
                return Privobex.Security.EncryptionKey.Encrypt(secret);
            return TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
        }

        private static object FromText(string text, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying == typeof(DateTime))
                return DateTime.Parse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            if (underlying == typeof(System.Security.SecureString))
                return Privobex.Security.EncryptionKey.Decrypt(text);
            return TypeDescriptor.GetConverter(underlying).ConvertFromInvariantString(text);
        }
    }
}
