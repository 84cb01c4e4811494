/*
 * Links an event listener id to a pipeline stage name.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListenerStages
    {
        public int EventListener_Id { get; set; }
        public string PipelineStage_Name { get; set; }
    }
}
