// Replacement for the outside Privobex.Web library: the form that edits an extension component's
// settings (its public read/write properties of simple types), bound to and written back to an instance.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Editors
{
    public class ExtensionEditor
    {
        private readonly List<(PropertyInfo property, AhInputBase input)> fields = new List<(PropertyInfo, AhInputBase)>();

        public ExtensionEditor(Type componentType)
        {
            this.ComponentType = componentType ?? throw new ArgumentNullException(nameof(componentType));

            var container = new Div { Class = "extension-editor" };
            foreach (var property in GetEditableProperties(componentType))
            {
                AhInputBase input;
                if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                    input = new AhCheckboxInput();
                else if (property.GetCustomAttribute<PasswordPropertyTextAttribute>()?.Password == true)
                    input = new AhPasswordInput { Placeholder = "(unchanged)" };
                else
                    input = new AhTextInput();

                this.fields.Add((property, input));
                var label = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? property.Name;
                container.Controls.Add(new SlimFormField(label + ":", input) { HelpText = property.GetCustomAttribute<DescriptionAttribute>()?.Description });
            }

            this.EditorControl = container;
        }

        public Type ComponentType { get; }
        /// <summary>The form's inputs, one a property.</summary>
        public ISimpleControl EditorControl { get; }
        /// <summary>The scope (such as a credential resolution context) the component is edited in.</summary>
        public object EditorContext { get; set; }

        /// <summary>Shows the instance's values in the inputs (passwords are not shown).</summary>
        public void BindToInstance(object instance)
        {
            if (instance == null)
                return;
            foreach (var (property, input) in this.fields)
            {
                var value = property.GetValue(instance);
                switch (input)
                {
                    case AhCheckboxInput checkbox:
                        checkbox.Checked = value is bool b && b;
                        break;
                    case AhTextInput text:
                        text.Value = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
                        break;
                }
            }
        }

        /// <summary>Writes the inputs' values to the instance; an empty password input keeps the instance's value.</summary>
        public void WriteToInstance(object instance)
        {
            if (instance == null)
                throw new ArgumentNullException(nameof(instance));
            foreach (var (property, input) in this.fields)
            {
                switch (input)
                {
                    case AhCheckboxInput checkbox:
                        property.SetValue(instance, checkbox.Checked);
                        break;
                    case AhPasswordInput password:
                        if (!string.IsNullOrEmpty(password.PasswordValue))
                            property.SetValue(instance, property.PropertyType == typeof(System.Security.SecureString) ? AH.CreateSecureString(password.PasswordValue) : (object)password.PasswordValue);
                        break;
                    case AhTextInput text:
                        property.SetValue(instance, Parse(text.Value, property.PropertyType));
                        break;
                }
            }
        }

        private static object Parse(string text, Type type)
        {
            if (string.IsNullOrWhiteSpace(text))
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            var target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string))
                return text;
            if (target.IsEnum)
                return Enum.Parse(target, text.Trim(), true);
            return Convert.ChangeType(text.Trim(), target, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<PropertyInfo> GetEditableProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetSetMethod() != null)
                .Where(p => p.GetCustomAttribute<BrowsableAttribute>()?.Browsable != false)
                .Where(p => IsSimple(p.PropertyType));
        }

        private static bool IsSimple(Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal) || t == typeof(System.Security.SecureString);
        }
    }
}
