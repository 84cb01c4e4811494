namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>An approval a named user must give.</summary>
    public sealed class UserApproval
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
