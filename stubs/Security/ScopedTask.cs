// Replacement for the outside Privobex.Security library: a secured task with the scope it is asked in
// (application, application group, environment; null: any), and the checks of one.
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Security
{
    public readonly struct ScopedTask
    {
        public ScopedTask(BuildMasterSecuredTask task, int? applicationId = null, int? applicationGroupId = null, int? environmentId = null)
        {
            this.Task = task;
            this.ApplicationId = applicationId;
            this.ApplicationGroupId = applicationGroupId;
            this.EnvironmentId = environmentId;
        }
        /// <summary>The task in the scope of a project (the older name of an application).</summary>
        public ScopedTask(BuildMasterSecuredTask task, int? projectId)
            : this(task, projectId, null, null)
        {
        }

        public BuildMasterSecuredTask Task { get; }
        public int? ApplicationId { get; }
        public int? ApplicationGroupId { get; }
        public int? EnvironmentId { get; }

        /// <summary>
        /// The task in the scope of the application, allowed by a privilege given for the application or
        /// for everything (a privilege with no application covers every one).
        /// </summary>
        public static ScopedTask RolledUp(BuildMasterSecuredTask task, int? applicationId) => new ScopedTask(task, applicationId);

        public override string ToString() => BuildMasterSecuredTasks.GetName((int)this.Task) + (this.ApplicationId != null ? " (application " + this.ApplicationId + ")" : "") + (this.EnvironmentId != null ? " (environment " + this.EnvironmentId + ")" : "");
    }

    public static class ScopedTaskExtensions
    {
        public static bool CanPerformTask(this UserContext context, ScopedTask task) =>
            context.CanPerformTask((int)task.Task, task.ApplicationGroupId, task.ApplicationId, task.EnvironmentId);

        /// <summary>Whether the user may perform each task, in order.</summary>
        public static IEnumerable<bool> CanPerformTasks(this UserContext context, IEnumerable<ScopedTask> tasks) => tasks.Select(t => context.CanPerformTask(t)).ToList();

        /// <exception cref="SecuredTaskDeniedException">The user may not perform the task.</exception>
        public static void ValidatePrivileges(this UserContext context, BuildMasterSecuredTask task, int? applicationGroupId = null, int? applicationId = null, int? environmentId = null) =>
            context.ValidatePrivileges((int)task, applicationGroupId, applicationId, environmentId);

        /// <exception cref="SecuredTaskDeniedException">The user may not perform the task.</exception>
        public static void ValidatePrivileges(this UserContext context, ScopedTask task) =>
            context.ValidatePrivileges((int)task.Task, task.ApplicationGroupId, task.ApplicationId, task.EnvironmentId);

        /// <exception cref="SecuredTaskDeniedException">The user may not perform the task.</exception>
        public static void ValidatePrivileges(this UserContext context, ref ScopedTask task) => context.ValidatePrivileges(task);

        /// <exception cref="SecuredTaskDeniedException">The user may perform none of the tasks.</exception>
        public static void ValidatePrivileges(this UserContext context, params ScopedTask[] tasks)
        {
            if (tasks.Length > 0 && !tasks.Any(t => context.CanPerformTask(t)))
                context.ValidatePrivileges(tasks[0]);
        }
    }
}
