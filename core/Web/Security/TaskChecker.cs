using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// Checks tasks against the privileges of one user directory (not only the active one), with the
    /// same rules as the signed-in user's checks: a privilege applies to the user it names or to the
    /// groups the user belongs to, and covers a scope as those checks do (an application group covers its applications).
    /// </summary>
    public sealed class TaskChecker
    {
        private readonly List<PrivilegeTasks> privileges;

        private TaskChecker(List<PrivilegeTasks> privileges) => this.privileges = privileges;

        public static TaskChecker Create(int userDirectoryId) => new TaskChecker(DB.Security_GetPrivilegeTasks(userDirectoryId));

        /// <summary>
        /// 1 when a grant covers the task (one of the tasks of a value of several) and no restriction does, -1 when a
        /// restriction does, 0 when nothing does.
        /// </summary>
        public int FindPrivilege(IUserDirectoryUser user, ScopedTask task)
        {
            var applicable = this.privileges
                .Where(p => (p.Task_Id & (int)task.Task) != 0 && BuildMasterUserContextProvider.AppliesTo(p, user)
                    && BuildMasterUserContextProvider.Instance.Covers(p, task.ApplicationGroupId, task.ApplicationId, task.EnvironmentId))
                .ToList();

            if (BuildMasterUserContextProvider.Grants(applicable))
                return 1;
            return applicable.Any(p => p.PrivilegeType_Code == "D") ? -1 : 0;
        }
        public int FindPrivilege(IUserDirectoryUser user, ref ScopedTask task) => this.FindPrivilege(user, task);

        /// <summary>
        /// The names (Area_Action) of the tasks the user may perform in the application and environment (0: none
        /// given, so only privileges without that scope count). Feeds are not scoped in this product.
        /// </summary>
        public IEnumerable<string> GetEffectivePrivileges(IUserDirectoryUser user, int applicationId, int environmentId, int? feedId)
        {
            int? appId = applicationId == 0 ? (int?)null : applicationId;
            int? envId = environmentId == 0 ? (int?)null : environmentId;
            return Enum.GetValues(typeof(BuildMasterSecuredTask)).Cast<BuildMasterSecuredTask>().Distinct()
                .Where(t => this.FindPrivilege(user, new ScopedTask(t, appId, null, envId)) > 0)
                .Select(t => BuildMasterSecuredTasks.GetName((int)t))
                .ToList();
        }
    }
}
