// Replacement for the outside Privobex.Web library: what an API method returns.
namespace Privobex.Web.Handlers.Api
{
    public enum ApiMethodReturnType
    {
        Void,
        Table,
        Set,
        Row,
        OutParameter
    }
}
