namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    /// <summary>The base of the extensions that watch a repository and trigger builds.</summary>
    public abstract class BuildTriggerMonitor
    {
    }
}
