// Replacement for the outside Privobex.Security library: the signed-in user of the current request
// and the checks of the tasks that user may perform. The application supplies where the users and
// the privileges come from by setting UserContext.Provider.
using System;
using System.Threading;
using System.Web;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Security
{
    /// <summary>The application's source of the user directory and of privileges.</summary>
    public interface IUserContextProvider
    {
        UserDirectory GetUserDirectory();
        bool CanPerformTask(IUserDirectoryUser user, int taskId, int? applicationGroupId, int? applicationId, int? environmentId, int? serverId);
        bool CanPerformAnyTask(IUserDirectoryUser user);
        void InvalidateCache();
    }

    public class UserContext
    {
        private const string ItemKey = "Privobex.Security.UserContext";
        [ThreadStatic]
        private static UserContext threadContext;
        // goes with the request's code through its awaits, where HttpContext.Current is not set
        private static readonly AsyncLocal<UserContext> flowingContext = new AsyncLocal<UserContext>();

        public UserContext(IUserDirectoryUser user)
        {
            this.UserInfo = user ?? UserDirectory.AnonymousUser;
        }

        public static IUserContextProvider Provider { get; set; }

        /// <summary>
        /// The user of the current request (or of the code it runs across awaits, or of the thread when
        /// there is no request); the anonymous user until one is set.
        /// </summary>
        public static UserContext Current
        {
            get
            {
                var http = HttpContext.Current;
                var current = http != null ? http.Items[ItemKey] as UserContext : flowingContext.Value ?? threadContext;
                return current ?? new UserContext(UserDirectory.AnonymousUser);
            }
            set
            {
                var http = HttpContext.Current;
                if (http != null)
                    http.Items[ItemKey] = value;
                else
                    threadContext = value;
                flowingContext.Value = value;
            }
        }

        public IUserDirectoryUser UserInfo { get; }
        public bool IsAnonymous => ReferenceEquals(this.UserInfo, UserDirectory.AnonymousUser);
        public UserDirectory CurrentUserDirectory => GetProvider().GetUserDirectory();

        public static void InvalidateCache() => Provider?.InvalidateCache();

        public bool CanPerformTask(int taskId, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            return GetProvider().CanPerformTask(this.UserInfo, taskId, applicationGroupId, applicationId, environmentId, serverId);
        }
        public bool CanPerformTask(BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
            => this.CanPerformTask((int)task, applicationGroupId, applicationId, environmentId, serverId);
        public bool CanPerformAnyTask() => GetProvider().CanPerformAnyTask(this.UserInfo);

        /// <exception cref="SecuredTaskDeniedException">The user may not perform the task.</exception>
        public void ValidatePrivileges(int taskId, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null, int? serverId = null)
        {
            if (!this.CanPerformTask(taskId, applicationGroupId, applicationId, environmentId, serverId))
                throw new SecuredTaskDeniedException(this.UserInfo.Name, taskId);
        }

        private static IUserContextProvider GetProvider() => Provider ?? throw new InvalidOperationException("No user context provider is set.");
    }

    public class SecuredTaskDeniedException : System.Security.SecurityException
    {
        public SecuredTaskDeniedException(string userName, int taskId)
            : base($"User {userName} is not authorized to perform task {BuildMasterSecuredTasks.GetName(taskId)}.")
        {
            this.TaskId = taskId;
            this.UserName = userName;
        }
        public SecuredTaskDeniedException(BuildMasterSecuredTask task, string userName)
            : this(userName, (int)task)
        {
        }

        public int TaskId { get; }
        public string UserName { get; }
        /// <summary>The task's name (its number when it has none).</summary>
        public string SecuredTaskName => BuildMasterSecuredTasks.GetName(this.TaskId);
    }
}
