/*
 * Links an event listener id to an application id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListenerApplications
    {
        public int EventListener_Id { get; set; }
        public int Application_Id { get; set; }
    }
}
