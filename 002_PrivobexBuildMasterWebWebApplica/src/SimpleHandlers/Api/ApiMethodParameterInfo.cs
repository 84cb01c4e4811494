/*
 * Captures the name, type, default value and output flag of one reflected DB method parameter,
 * with helpers that present its type for SOAP and for display.
 */
using System;
using System.Reflection;
using Privobex.Data;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Api
{
    internal sealed class ApiMethodParameterInfo
    {
        public ApiMethodParameterInfo(ParameterInfo p, bool isOut = false)
        {
            this.Name = p.Name;
            this.Type = p.ParameterType;
            this.HasDefaultValue = p.HasDefaultValue;
            if (p.HasDefaultValue)
                this.DefaultValue = p.DefaultValue;
            this.IsOut = isOut;
        }

        public string Name { get; }
        public Type Type { get; }
        /// <summary>
        /// YNIndicator and YNIndicator? both map to string; any other type, nullable wrapper
        /// included, is returned unchanged.
        /// </summary>
        public Type SoapType
        {
            get
            {
                var type = Nullable.GetUnderlyingType(this.Type) ?? this.Type;
                if (type == typeof(YNIndicator))
                    return typeof(string);
                return this.Type;
            }
        }
        public object DefaultValue { get; }
        public bool HasDefaultValue { get; }
        public bool IsOut { get; }
        /// <summary>
        /// Unwraps nullables, so int? shows as Int32.
        /// </summary>
        public string FriendlyTypeName => (Nullable.GetUnderlyingType(Type) ?? Type).Name;
    }
}
