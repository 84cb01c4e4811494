// Replacement for the outside Privobex.Extensibility library: the legacy kind of credentials, tied to one
// kind of resource.
namespace Privobex.Extensibility.Credentials
{
    public abstract class ResourceCredentials : SecureCredentials
    {
    }
}
