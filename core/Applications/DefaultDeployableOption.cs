namespace Privobex.BuildMaster.Applications
{
    /// <summary>Where a new release's deployables come from.</summary>
    public enum DefaultDeployableOption
    {
        FromPreviousRelease,
        FromPreviousReleaseSameTemplate,
        /// <summary>The deployables the template lists.</summary>
        Specific,
        Include = Specific
    }
}
