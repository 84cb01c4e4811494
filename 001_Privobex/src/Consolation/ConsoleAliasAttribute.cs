using System;

namespace Privobex.Consolation
{
    /// <summary>
    /// Gives an option an additional name, such as "s" for a flag written "-s".
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ConsoleAliasAttribute : Attribute
    {
        public ConsoleAliasAttribute(string alias)
        {
            this.Alias = alias;
        }

        public string Alias { get; }
    }
}
