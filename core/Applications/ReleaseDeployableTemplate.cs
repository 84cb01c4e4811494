namespace Privobex.BuildMaster.Applications
{
    /// <summary>A deployable a release template includes, optionally from a given release of its application.</summary>
    public sealed class ReleaseDeployableTemplate
    {
        public string Name { get; set; }
        public string ReferencedReleaseNumber { get; set; }
    }
}
