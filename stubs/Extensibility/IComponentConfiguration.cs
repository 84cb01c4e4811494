// Replacement for the outside Privobex.Extensibility library: the configuration of a component
// (an operation, a suggestion provider...) as its editor sees it.
namespace Privobex.Extensibility
{
    public interface IComponentConfiguration
    {
        /// <summary>The value of the named property.</summary>
        ComponentConfigurationValue this[string propertyName] { get; }
        /// <summary>What the editor knows of where the component is used (application, environment...), or null.</summary>
        object EditorContext { get; }
    }
}
