/*
 * Links an event listener id to an event code string.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListenerEvents
    {
        public int EventListener_Id { get; set; }
        public string Event_Code { get; set; }
    }
}
