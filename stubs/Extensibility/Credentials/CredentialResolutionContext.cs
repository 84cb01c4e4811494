// Replacement for the outside Privobex.Extensibility library: the scope in which credential names are
// resolved (an application and an environment; null for any).
namespace Privobex.Extensibility.Credentials
{
    public sealed class CredentialResolutionContext
    {
        public CredentialResolutionContext(int? applicationId, int? environmentId = null)
        {
            this.ApplicationId = applicationId == 0 ? null : applicationId;
            this.EnvironmentId = environmentId;
        }

        public int? ApplicationId { get; }
        public int? EnvironmentId { get; }
    }
}
