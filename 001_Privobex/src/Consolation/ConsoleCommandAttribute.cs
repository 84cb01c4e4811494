using System;

namespace Privobex.Consolation
{
    /// <summary>
    /// Attribute used to mark methods that are candidates for runnable commands within a Consolation application.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ConsoleCommandAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleCommandAttribute"/> class without a command name.
        /// </summary>
        public ConsoleCommandAttribute()
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleCommandAttribute"/> class.
        /// </summary>
        /// <param name="name">The name of the command.</param>
        public ConsoleCommandAttribute(string name)
        {
            // Stored without checks, so a null or empty name passes through. The parameterless
            // constructor leaves Name null, and the public setter also lets attribute syntax
            // assign Name as a named argument.
            this.Name = name;
        }

        /// <summary>
        /// Gets or sets the name of the command.
        /// </summary>
        /// <value>
        /// The name of the command.
        /// </value>
        public string Name { get; set; }
    }
}
