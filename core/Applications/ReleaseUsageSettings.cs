namespace Privobex.BuildMaster.Applications
{
    /// <summary>Whether an application's builds belong to releases.</summary>
    public enum ReleaseUsageSettings
    {
        Required,
        Optional,
        Disabled,

        ReleasesRequired = Required,
        ReleasesOptional = Optional,
        ReleasesNotSupported = Disabled
    }
}
