// Replacement for the outside Privobex.Extensibility library: a variable function that returns a text value ($Name).
namespace Privobex.Extensibility.VariableFunctions
{
    public abstract class ScalarVariableFunction : VariableFunction
    {
    }
}
