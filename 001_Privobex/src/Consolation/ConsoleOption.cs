/*
 * Base for command-line options read by reflection from a member: the constructor takes name,
 * aliases and description from attributes. Subclasses set the flag status and default, and supply
 * value storage.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.Diagnostics;

namespace Privobex.Consolation
{
    internal abstract class ConsoleOption
    {
        protected ConsoleOption(ICustomAttributeProvider source)
        {
            // Dynamic dispatch picks the GetCustomAttribute overload for the runtime member type;
            // without the attribute a member "output_dir" becomes "output-dir".
            this.Name = ((ConsoleOptionAttribute)Attribute.GetCustomAttribute((dynamic)source, typeof(ConsoleOptionAttribute)))?.Name ?? ((string)((dynamic)source).Name).Replace('_', '-');
            // Aliases match regardless of case, duplicates collapse, and inherited attributes are
            // included.
            this.Aliases = new HashSet<string>(
                source.GetCustomAttributes(typeof(ConsoleAliasAttribute), true)
                    .Cast<ConsoleAliasAttribute>()
                    .Select(a => a.Alias),
                StringComparer.OrdinalIgnoreCase
            );

            var descriptionAttr = (DescriptionAttribute)Attribute.GetCustomAttribute((dynamic)source, typeof(DescriptionAttribute));
            if (descriptionAttr != null)
                this.Description = descriptionAttr.Description;

        }

        public string Name { get; }
        public HashSet<string> Aliases { get; }
        public string Description { get; }
        public bool IsFlag { get; protected set; }
        public object DefaultValue { get; protected set; }

        public abstract object CurrentValue { get; }

        public abstract void SetValue(string valueText);
        public abstract void SetFlag(bool enableDisable);

        /// <summary>
        /// Strings pass through; a nullable target is unwrapped, so "5" for int? gives 5; enum
        /// names ignore case; any conversion failure becomes a ConsoleArgumentException naming the
        /// option.
        /// </summary>
        protected object ParseValue(string valueText, Type targetType)
        {
            if (targetType == typeof(string))
                return valueText;

            var typeToConvertTo = Nullable.GetUnderlyingType(targetType) ?? targetType;
            try
            {
                if (typeToConvertTo.IsEnum)
                    return Enum.Parse(typeToConvertTo, valueText, true);

                return Convert.ChangeType(valueText, typeToConvertTo);
            }
            catch
            {
                throw new ConsoleArgumentException($"Invalid value for {this.Name}: Could not convert \"{valueText}\" to a valid {typeToConvertTo.Name}");
            }
        }
    }
}
