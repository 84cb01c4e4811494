// Replacement for the outside Privobex.Web library: the settings form of a kind of issue source; the
// source's secure resource is chosen beside it (its name is read through getResourceName).
using System;
using Privobex.Extensibility.IssueSources;

namespace Privobex.Web.Editors
{
    public static class IssueSourceEditor
    {
        public static Editor GetEditor(Type issueSourceType, Func<string> getResourceName) => new Editor(issueSourceType, getResourceName);

        public sealed class Editor : ExtensionEditor
        {
            private readonly Func<string> getResourceName;

            public Editor(Type type, Func<string> getResourceName) : base(type) => this.getResourceName = getResourceName;

            /// <summary>Writes the inputs' values and the chosen resource's name (null for none) to the instance.</summary>
            public new void WriteToInstance(object instance)
            {
                base.WriteToInstance(instance);
                if (instance is IssueSource source && this.getResourceName != null)
                    source.ResourceName = string.IsNullOrEmpty(this.getResourceName()) ? null : this.getResourceName();
            }
        }
    }
}
