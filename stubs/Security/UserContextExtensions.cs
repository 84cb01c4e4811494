// Replacement for the outside Privobex.Security library: the privilege checks of a user context as
// static helpers.
namespace Privobex.Security
{
    public static class UserContextExtensions
    {
        public static bool CanPerformTask(this UserContext context, BuildMasterSecuredTask task, int? applicationGroupId, int? applicationId, int? environmentId, int? serverId = null) =>
            context != null && context.CanPerformTask((int)task, applicationGroupId, applicationId, environmentId, serverId);
    }
}
