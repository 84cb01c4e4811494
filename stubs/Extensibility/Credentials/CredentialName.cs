// Replacement for the outside Privobex.Extensibility library: the name of a credential or secure
// resource as scripts and settings write it: "Name" (of the application in scope) or "global::Name".
using System;

namespace Privobex.Extensibility.Credentials
{
    public sealed class CredentialName
    {
        private const string GlobalPrefix = "global::";

        private CredentialName(string name, bool global)
        {
            this.Name = name;
            this.Global = global;
        }

        public string Name { get; }
        /// <summary>Whether the name is that of a credential of no application.</summary>
        public bool Global { get; }
        /// <summary>The name as written, with the "global::" prefix for a global one.</summary>
        public string FullName => this.Global ? GlobalPrefix + this.Name : this.Name;

        /// <summary>The parsed name, or null when <paramref name="text"/> is empty or names nothing.</summary>
        public static CredentialName TryParse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            bool global = text.StartsWith(GlobalPrefix, StringComparison.OrdinalIgnoreCase);
            var name = global ? text.Substring(GlobalPrefix.Length).Trim() : text;
            return name.Length == 0 ? null : new CredentialName(name, global);
        }

        public override string ToString() => this.FullName;
    }
}
