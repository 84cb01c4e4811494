/*
 * Links an event listener id to an application group id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListenerApplicationGroups
    {
        public int EventListener_Id { get; set; }
        public int ApplicationGroup_Id { get; set; }
    }
}
