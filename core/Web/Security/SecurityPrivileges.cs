using Privobex.Security;

namespace Privobex.BuildMaster.Web.Security
{
    public static class SecurityPrivileges
    {
        /// <summary>Checks every task for the signed-in user.</summary>
        /// <exception cref="SecuredTaskDeniedException">The user may not perform one of the tasks.</exception>
        public static void ValidatePrivileges(params ScopedTask[] tasks)
        {
            foreach (var task in tasks)
                UserContext.Current.ValidatePrivileges(task);
        }
    }
}
