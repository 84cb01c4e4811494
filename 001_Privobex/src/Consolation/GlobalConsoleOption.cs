/*
 * Binds an option to a static property, read and written through reflection with a null target;
 * bool and bool? properties count as flags, and a DefaultValueAttribute supplies the default.
 */
using System.ComponentModel;
using System.Reflection;

namespace Privobex.Consolation
{
    internal sealed class GlobalConsoleOption : ConsoleOption
    {
        private PropertyInfo property;

        public GlobalConsoleOption(PropertyInfo property)
            : base(property)
        {
            this.property = property;
            this.IsFlag = property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?);
            
            var defaultValueAttr = property.GetCustomAttribute<DefaultValueAttribute>();
            if (defaultValueAttr != null)
                this.DefaultValue = defaultValueAttr.Value;
        }

        public override object CurrentValue => this.property.GetValue(null);

        public override void SetValue(string valueText)
        {
            // Parses against the declared type, so an int? property accepts "3".
            this.property.SetValue(null, this.ParseValue(valueText, this.property.PropertyType));
        }
        public override void SetFlag(bool enableDisable)
        {
            this.property.SetValue(null, enableDisable);
        }
    }
}
