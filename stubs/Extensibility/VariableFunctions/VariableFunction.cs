// Replacement for the outside Privobex.Extensibility library: a variable function ($Name(args) in
// OtterScript) that an extension defines; the reference pages list them.
namespace Privobex.Extensibility.VariableFunctions
{
    public abstract class VariableFunction
    {
    }
}
