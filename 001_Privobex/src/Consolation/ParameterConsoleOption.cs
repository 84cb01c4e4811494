using System;
using System.Reflection;

namespace Privobex.Consolation
{
    /// <summary>
    /// An option of a command, bound to one parameter of the command's method.
    /// </summary>
    internal sealed class ParameterConsoleOption : ConsoleOption
    {
        private ParameterInfo parameter;
        private object value;

        public ParameterConsoleOption(ParameterInfo parameter)
            : base(parameter)
        {
            this.parameter = parameter;
            this.IsFlag = parameter.ParameterType == typeof(bool) || parameter.ParameterType == typeof(bool?);
            this.IsPositional = parameter.IsDefined(typeof(PositionalArgumentAttribute), true);
            this.IsRequired = parameter.IsDefined(typeof(RequiredValueAttribute), true);

            if (parameter.HasDefaultValue)
            {
                // An enum default may be stored as its underlying number, so it is turned back
                // into the enum for the method call.
                var defaultValue = parameter.DefaultValue;
                var enumType = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                if (defaultValue != null && enumType.IsEnum && !enumType.IsInstanceOfType(defaultValue))
                    defaultValue = Enum.ToObject(enumType, defaultValue);
                this.DefaultValue = defaultValue;
            }
            else if (parameter.ParameterType.IsValueType)
            {
                this.DefaultValue = Activator.CreateInstance(parameter.ParameterType);
            }
        }

        public bool IsPositional { get; }
        public bool IsRequired { get; }
        public bool IsSet { get; private set; }

        /// <summary>
        /// The given value, or the parameter's default when none was given.
        /// </summary>
        public override object CurrentValue => this.IsSet ? this.value : this.DefaultValue;

        public override void SetValue(string valueText)
        {
            this.value = this.ParseValue(valueText, this.parameter.ParameterType);
            this.IsSet = true;
        }
        public override void SetFlag(bool enableDisable)
        {
            this.value = enableDisable;
            this.IsSet = true;
        }
    }
}
