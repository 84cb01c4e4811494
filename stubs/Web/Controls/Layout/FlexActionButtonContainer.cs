// Replacement for the outside Privobex.Web library: the button bar of a FlexPopupEditor.
namespace Privobex.Web.Controls.Layout
{
    public class FlexActionButtonContainer : ActionButtonContainer
    {
        public FlexActionButtonContainer(params object[] content)
            : base(content)
        {
            this.Classes.Add("flex");
        }
    }
}
