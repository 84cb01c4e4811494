/*
 * Gives the settings form for an event listener class. It rejects a null type, or one that doesn't
 * derive from EventListenerBase, before it builds the ExtensionEditor.
 */
using System;
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>The settings form of an event listener type.</summary>
    public static class EventListenerEditor
    {
        public static ExtensionEditor GetEditor(Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            if (!typeof(EventListenerBase).IsAssignableFrom(type))
                throw new ArgumentException(type.FullName + " is not an event listener.", nameof(type));
            return new ExtensionEditor(type);
        }
    }
}
