/*
 * Attribute marking a property as a console option, at most once per property, with an optional
 * name.
 */
using System;

namespace Privobex.Consolation
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ConsoleOptionAttribute : Attribute
    {
        public ConsoleOptionAttribute()
        {
        }

        public ConsoleOptionAttribute(string name)
        {
            this.Name = name;
        }

        /// <summary>
        /// Null unless given to the constructor or set in the attribute usage.
        /// </summary>
        public string Name { get; set; }
    }
}
