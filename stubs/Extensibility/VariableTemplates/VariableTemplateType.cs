// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
using Privobex.Documentation;

namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>
    /// The kind of value a template variable prompts for: the basic kinds (<see cref="Text"/>,
    /// <see cref="List"/>, <see cref="Checkbox"/>, one instance each) or a kind an extension defines.
    /// </summary>
    public abstract class VariableTemplateType
    {
        public static VariableTemplateType Text { get; } = new BasicType("Text");
        public static VariableTemplateType List { get; } = new BasicType("List");
        public static VariableTemplateType Checkbox { get; } = new BasicType("Checkbox");

        /// <summary>One of <see cref="Text"/>, <see cref="List"/> and <see cref="Checkbox"/>.</summary>
        public virtual bool IsBasicType => false;

        public abstract RichDescription GetDescription();

        /// <summary>The basic type of that name (any case); null when <paramref name="name"/> names none.</summary>
        public static VariableTemplateType GetBasicType(string name)
        {
            if (string.Equals(name, "Text", System.StringComparison.OrdinalIgnoreCase))
                return Text;
            if (string.Equals(name, "List", System.StringComparison.OrdinalIgnoreCase))
                return List;
            if (string.Equals(name, "Checkbox", System.StringComparison.OrdinalIgnoreCase))
                return Checkbox;
            return null;
        }

        private sealed class BasicType : VariableTemplateType
        {
            private readonly string name;

            public BasicType(string name) => this.name = name;

            public override bool IsBasicType => true;
            public override RichDescription GetDescription() => new RichDescription(this.name);
            public override string ToString() => this.name;
        }
    }
}
