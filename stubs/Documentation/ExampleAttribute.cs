// Replacement for the outside Privobex.Documentation library: an example of a component's use in OtterScript.
using System;

namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExampleAttribute : Attribute
    {
        public ExampleAttribute(string text) => this.Text = text;

        public string Text { get; }
    }
}
