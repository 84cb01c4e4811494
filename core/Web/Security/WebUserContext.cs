using System;
using System.Collections.Generic;
using System.Web;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// The signed-in user of the current web request (set by the HTTP module from the sign-in cookie)
    /// and the checks of BuildMaster's secured tasks against the privileges in the database.
    /// </summary>
    public static class WebUserContext
    {
        static WebUserContext() => BuildMasterUserContextProvider.Register();

        /// <summary>The user directory that users sign in against (BuildMasterConfig.Web.UserDirectoryId).</summary>
        public static UserDirectory CurrentUserDirectory => UserContext.Current.CurrentUserDirectory;

        public static IUserDirectoryUser UserInfo => UserContext.Current.UserInfo;
        public static bool IsAnonymous => UserContext.Current.IsAnonymous;

        /// <summary>True while a web request is being served.</summary>
        public static bool IsAvailable => HttpContext.Current != null;

        public static void SetUser(IUserDirectoryUser user) => UserContext.Current = new UserContext(user);

        /// <summary>True when the current user may perform at least one task.</summary>
        public static bool HasPrivileges() => UserContext.Current.CanPerformAnyTask();

        public static bool CanPerformTask(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            return UserContext.Current.CanPerformTask((int)task, applicationGroupId, applicationId, environmentId, serverId);
        }

        /// <exception cref="SecuredTaskDeniedException">The current user may not perform the task.</exception>
        public static void ValidatePrivileges(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            UserContext.Current.ValidatePrivileges((int)task, applicationGroupId, applicationId, environmentId, serverId);
        }

        /// <summary>Whether the current user may perform each of the tasks, in order.</summary>
        public static IEnumerable<bool> CanPerformTasks(IEnumerable<ScopedTask> tasks) => UserContext.Current.CanPerformTasks(tasks);

        /// <summary>Forgets the cached user directory and privileges, so they are read again.</summary>
        public static void InvalidateCache() => UserContext.InvalidateCache();
    }
}
