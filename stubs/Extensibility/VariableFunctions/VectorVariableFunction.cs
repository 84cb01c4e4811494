// Replacement for the outside Privobex.Extensibility library: a variable function that returns a list (@Name).
namespace Privobex.Extensibility.VariableFunctions
{
    public abstract class VectorVariableFunction : VariableFunction
    {
    }
}
