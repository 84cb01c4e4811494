namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Approvals that <see cref="Count"/> members of a group must give.</summary>
    public sealed class GroupApproval
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Count { get; set; } = 1;
    }
}
