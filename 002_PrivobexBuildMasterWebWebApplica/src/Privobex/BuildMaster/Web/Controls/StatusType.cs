namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>
    /// The state a timeline item shows; its lowercase name is the item's CSS class.
    /// </summary>
    public enum StatusType
    {
        NotApplicable,
        Pending,
        Loading,
        Success,
        Warning,
        Failed
    }
}
