namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>An event listener that sends email to <see cref="EmailAddresses"/>.</summary>
    public abstract class EmailEventListenerBase : EventListenerBase
    {
        public string[] EmailAddresses { get; set; }
    }
}
