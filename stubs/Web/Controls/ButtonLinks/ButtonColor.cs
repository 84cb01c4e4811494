// Replacement for the outside Privobex.Web library: the colors of a button link.
namespace Privobex.Web.Controls.ButtonLinks
{
    public enum ButtonColor
    {
        Default,
        Blue,
        Gray,
        Green,
        Red,
        Teal,
        Black,
        Error,
        Primary,
        Warning,
        Danger
    }
}
