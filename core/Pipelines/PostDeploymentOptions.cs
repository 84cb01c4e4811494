namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>What happens once a build is deployed to the pipeline's final stage.</summary>
    public sealed class PostDeploymentOptions
    {
        /// <summary>Cancel earlier releases that are still active and not deployed.</summary>
        public bool CancelReleases { get; set; }
        /// <summary>Create the next release (the final number part incremented).</summary>
        public bool CreateRelease { get; set; }
        /// <summary>Mark the release and build deployed.</summary>
        public bool DeployRelease { get; set; } = true;
    }
}
