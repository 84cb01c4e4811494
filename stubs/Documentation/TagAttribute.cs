// Replacement for the outside Privobex.Documentation library: a tag (category) of a component.
using System;

namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TagAttribute : Attribute
    {
        public TagAttribute(string tag) => this.Tag = tag;

        public string Tag { get; }
    }
}
