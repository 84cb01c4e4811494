using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A small "run" button that opens its URL in a modal dialog.</summary>
    public sealed class SmallRunButton : ModalHyperLink
    {
        public SmallRunButton() : base()
        {
            this.Class = "SmallRunButton";
            this.Attributes["title"] = "Run";
        }
    }
}
