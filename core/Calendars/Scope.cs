namespace Privobex.BuildMaster.Calendars
{
    /// <summary>What a calendar view is limited to; a null value is not a limit.</summary>
    public sealed class Scope
    {
        public int? ApplicationId { get; set; }
        public string PipelineName { get; set; }
        public string PipelineStageName { get; set; }
        public int? EnvironmentId { get; set; }
    }
}
