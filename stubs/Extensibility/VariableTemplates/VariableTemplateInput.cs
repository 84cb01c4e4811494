// Replacement for the outside Privobex.Extensibility library: the input a template variable is
// prompted with; <see cref="Value"/> is what the user entered (null or empty when nothing).
using Privobex.Web.Controls;

namespace Privobex.Extensibility.VariableTemplates
{
    public abstract class VariableTemplateInput : SimplePageControl
    {
        protected VariableTemplateInput(params object[] content)
            : base(content)
        {
        }

        public abstract string Value { get; }
    }
}
