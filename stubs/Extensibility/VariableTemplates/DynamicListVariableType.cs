// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
namespace Privobex.Extensibility.VariableTemplates
{
    /// <summary>A variable type whose list of values an extension supplies.</summary>
    public abstract class DynamicListVariableType : VariableTemplateType
    {
    }
}
