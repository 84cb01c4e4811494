// Replacement for the outside Privobex.Extensibility library: the scope in which secure resource names
// are resolved (an application and an environment; null for any).
namespace Privobex.Extensibility.SecureResources
{
    public sealed class ResourceResolutionContext
    {
        public ResourceResolutionContext(int? applicationId, int? environmentId = null)
        {
            this.ApplicationId = applicationId == 0 ? null : applicationId;
            this.EnvironmentId = environmentId;
        }

        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
    }
}
