// Replacement for the outside Privobex.Extensibility library: one property value of a component's
// configuration (empty when the property is not set).
namespace Privobex.Extensibility
{
    public sealed class ComponentConfigurationValue
    {
        public ComponentConfigurationValue()
        {
        }
        public ComponentConfigurationValue(string value)
        {
            this.Value = value;
        }

        public string Value { get; }
        public bool HasValue => this.Value != null;

        public override string ToString() => this.Value ?? string.Empty;
    }
}
