// Replacement for the outside Privobex.Web library: how a page closes the modal dialog it is shown in.
namespace Privobex.Web.PageFree
{
    public sealed class CloseModalOptions
    {
        /// <summary>Whether the opener reloads once the dialog is closed (true unless set otherwise).</summary>
        public bool TriggerRefresh { get; set; } = true;
    }
}
