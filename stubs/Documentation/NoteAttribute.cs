// Replacement for the outside Privobex.Documentation library: a note shown with a component's documentation.
using System;

namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class NoteAttribute : Attribute
    {
        public NoteAttribute(string text) => this.Text = text;
        public NoteAttribute(string heading, string text)
        {
            this.Heading = heading;
            this.Text = text;
        }

        public string Heading { get; }
        public string Text { get; }
    }
}
