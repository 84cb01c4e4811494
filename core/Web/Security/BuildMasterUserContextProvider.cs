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
    /// Where <see cref="UserContext"/> gets BuildMaster's user directory and privileges: the directory
    /// that BuildMasterConfig.Web.UserDirectoryId names, and the Privileges table. A privilege applies to
    /// a user named by it (principal type U) or to a member of a group named by it (G, "Everyone" meaning
    /// all users); it covers a request when each of its scope values (application, environment) is empty
    /// or equal to the requested one, and its application group is empty or holds the requested group (or
    /// the requested application's group) at any depth. A task is allowed when a grant covers it and no
    /// deny does; a value of several tasks (bits) when one of them is. All are cached for a minute or until
    /// <see cref="InvalidateCache"/>. An API key that
    /// impersonates no user runs as the system: only the key's own API flags limit it.
    /// </summary>
    internal sealed class BuildMasterUserContextProvider : IUserContextProvider
    {
        private static readonly TimeSpan CacheTime = TimeSpan.FromMinutes(1);
        internal static readonly BuildMasterUserContextProvider Instance = new BuildMasterUserContextProvider();

        private volatile Cached cached;

        private BuildMasterUserContextProvider()
        {
        }

        public static void Register()
        {
            if (UserContext.Provider == null)
                UserContext.Provider = Instance;
        }

        public UserDirectory GetUserDirectory() => this.GetCached().Directory.Value;

        public bool CanPerformTask(IUserDirectoryUser user, int taskId, int? applicationGroupId, int? applicationId, int? environmentId, int? serverId)
        {
            if (ReferenceEquals(user, UserDirectory.ApiKeyUser))
                return true;

            var applicable = this.GetCached().Privileges.Value
                .Where(p => (p.Task_Id & taskId) != 0 && AppliesTo(p, user) && this.Covers(p, applicationGroupId, applicationId, environmentId))
                .ToList();

            return Grants(applicable);
        }

        /// <summary>Whether a task of the applicable privileges is granted and not denied.</summary>
        internal static bool Grants(List<PrivilegeTasks> applicable) =>
            applicable.Any(g => g.PrivilegeType_Code == "G" && !applicable.Any(d => d.PrivilegeType_Code == "D" && d.Task_Id == g.Task_Id));

        public bool CanPerformAnyTask(IUserDirectoryUser user) => this.GetCached().Privileges.Value.Any(p => p.PrivilegeType_Code == "G" && AppliesTo(p, user));

        public void InvalidateCache() => this.cached = null;

        internal static bool Covers(int? privilegeScope, int? requested) => privilegeScope == null || privilegeScope == requested;

        internal bool Covers(PrivilegeTasks p, int? applicationGroupId, int? applicationId, int? environmentId)
        {
            var c = this.GetCached();
            var groupId = applicationGroupId ?? c.Applications.Value.FirstOrDefault(a => a.Application_Id == applicationId)?.ApplicationGroup_Id;
            return (p.ApplicationGroup_Id == null || (groupId != null && c.Groups.Value.IsDescendantOfGroup(p.ApplicationGroup_Id.Value, groupId.Value)))
                && Covers(p.Application_Id, applicationId) && Covers(p.Environment_Id, environmentId);
        }

        internal static bool AppliesTo(PrivilegeTasks p, IUserDirectoryUser user)
        {
            if (p.PrincipalType_Code == "U")
                return string.Equals(p.Principal_Name, user.Name, StringComparison.OrdinalIgnoreCase);

            return string.Equals(p.Principal_Name, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase)
                || (string.Equals(p.Principal_Name, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(user, UserDirectory.AnonymousUser))
                || user.IsMemberOfGroup(p.Principal_Name);
        }

        private Cached GetCached()
        {
            var c = this.cached;
            if (c == null || DateTime.UtcNow - c.Created > CacheTime)
                this.cached = c = new Cached();
            return c;
        }

        private sealed class Cached
        {
            public Cached()
            {
                int directoryId = BuildMasterConfig.Web.UserDirectoryId;
                this.Directory = new Lazy<UserDirectory>(() => Factory.CreateUserDirectory(directoryId), System.Threading.LazyThreadSafetyMode.PublicationOnly);
                this.Privileges = new Lazy<List<PrivilegeTasks>>(() => DB.Security_GetPrivilegeTasks(directoryId), System.Threading.LazyThreadSafetyMode.PublicationOnly);
                this.Applications = new Lazy<List<Applications_Extended>>(() => DB.Applications_GetApplications(null, true), System.Threading.LazyThreadSafetyMode.PublicationOnly);
                this.Groups = new Lazy<ApplicationGroupChain>(() => new ApplicationGroupChain(DB.ApplicationGroups_GetApplicationGroups().ToDictionary(g => g.ApplicationGroup_Id)), System.Threading.LazyThreadSafetyMode.PublicationOnly);
            }

            public DateTime Created { get; } = DateTime.UtcNow;
            public Lazy<UserDirectory> Directory { get; }
            public Lazy<List<PrivilegeTasks>> Privileges { get; }
            public Lazy<List<Applications_Extended>> Applications { get; }
            public Lazy<ApplicationGroupChain> Groups { get; }
        }
    }
}
