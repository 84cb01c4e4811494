namespace Privobex.BuildMaster.Data
{
    /// <summary>
    /// A deployable that a release includes: one of its application's, or one that another
    /// application's release provides (then with that release's number).
    /// </summary>
    public sealed class ReleaseDeployable
    {
        public ReleaseDeployable(int deployableId, int? referencedApplicationId = null, string referencedReleaseNumber = null)
        {
            this.DeployableId = deployableId;
            this.ReferencedApplicationId = referencedApplicationId;
            this.ReferencedReleaseNumber = referencedReleaseNumber;
        }

        public int DeployableId { get; }
        public int? ReferencedApplicationId { get; }
        public string ReferencedReleaseNumber { get; }
    }
}
