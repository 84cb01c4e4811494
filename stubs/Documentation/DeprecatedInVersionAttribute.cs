// Replacement for the outside Privobex.Documentation library: the version a component was deprecated in.
using System;

namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public sealed class DeprecatedInVersionAttribute : Attribute
    {
        public DeprecatedInVersionAttribute(string version) => this.DeprecatedVersion = Version.Parse(version);

        public Version DeprecatedVersion { get; }
    }
}
