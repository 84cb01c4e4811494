// Replacement for the outside Privobex.Web library: an HTML element control.
namespace Privobex.Web.Controls
{
    public interface ISimpleElement : ISimpleControl
    {
    }
}
