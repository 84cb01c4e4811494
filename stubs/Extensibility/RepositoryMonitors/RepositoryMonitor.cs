namespace Privobex.Extensibility.RepositoryMonitors
{
    /// <summary>
    /// Replacement for the outside SDK: the base of the extensions that watch a repository; a
    /// monitor's configuration is stored as persisted object XML of its type.
    /// </summary>
    public abstract class RepositoryMonitor
    {
    }
}
