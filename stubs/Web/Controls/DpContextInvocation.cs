// Replacement for the outside Privobex.Web library: a call of a client-side function with its
// arguments, sent to a page's script as JSON (the plan editor's operation forms use it).
namespace Privobex.Web.Controls
{
    public sealed class DpContextInvocation
    {
        public DpContextInvocation(string function, object arguments)
        {
            this.Function = function;
            this.Arguments = arguments;
        }

        public string Function { get; }
        public object Arguments { get; }
    }
}
