/*
 * Passes every read and write to the DB.Context held in one field, created on first use and shared
 * by all calls of the instance. The raft id and application id scope every call. CommitAsync
 * commits that context's transaction and Dispose releases it, after which the next call starts a
 * new context.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;

namespace Privobex.BuildMaster.Extensibility.RaftRepositories
{
    /// <summary>
    /// The raft kept in the database (the RaftItems and RaftItemVersions tables): the global items of
    /// a raft or, scoped to an application, that application's items. Every write adds a version.
    /// Writes are made in one transaction that <see cref="CommitAsync"/> keeps; disposing without a
    /// commit drops them.
    /// </summary>
    [DisplayName("Database")]
    [Description("Items are stored in BuildMaster's database, with every version kept.")]
    public sealed class DatabaseRaftRepository2 : RaftRepository2
    {
        /// <summary>
        /// Null until first use, and again after Dispose.
        /// </summary>
        private DB.Context context;

        /// <summary>
        /// The default raft, global scope.
        /// </summary>
        public DatabaseRaftRepository2()
            : this(Rafts.RaftId.DefaultRaftId.Id)
        {
        }
        public DatabaseRaftRepository2(int raftId, int? applicationId = null)
        {
            this.RaftId = raftId;
            this.ApplicationId = applicationId;
            this.RaftName = new Rafts.RaftId(raftId).Name;
        }

        public int RaftId { get; }
        /// <summary>The application whose items this is; null for the global items.</summary>
        public int? ApplicationId { get; }

        /// <summary>The unit of work the raft's reads and writes go through (its transaction begun on first use).</summary>
        public DB.Context DbContext => this.context ?? (this.context = new DB.Context(true));

        public override RichDescription GetDescription() => new RichDescription("Stored in the BuildMaster database");

        public override async Task<IEnumerable<RaftItem2>> GetRaftItemsAsync(RaftItemType? type)
        {
            var rows = await this.DbContext.Rafts_GetRaftItemsAsync(this.RaftId, this.ApplicationId, (int?)type).ConfigureAwait(false);
            return rows.Select(r => new DatabaseRaftItem2(r)).ToList();
        }
        public override async Task<IEnumerable<RaftItem2>> GetRaftItemVersionsAsync(RaftItemType type, string name)
        {
            var rows = await this.DbContext.Rafts_GetRaftItemVersionsAsync(this.RaftId, this.ApplicationId, (int)type, name).ConfigureAwait(false);
            return rows.Select(r => new DatabaseRaftItem2(r)).ToList();
        }
        /// <summary>
        /// Without a version, the current item comes from one query. With one, all versions are
        /// loaded and the one whose ItemVersion string matches exactly is returned, or null; e.g.
        /// "3" matches version number 3.
        /// </summary>
        public override async Task<RaftItem2> GetRaftItemAsync(RaftItemType type, string name, string version = null)
        {
            if (version == null)
            {
                var row = await this.DbContext.Rafts_GetRaftItemAsync(this.RaftId, this.ApplicationId, (int)type, name).ConfigureAwait(false);
                return row == null ? null : new DatabaseRaftItem2(row);
            }

            return (await this.GetRaftItemVersionsAsync(type, name).ConfigureAwait(false)).FirstOrDefault(v => v.ItemVersion == version);
        }
        public override Task WriteRaftItemAsync(RaftItemType type, string name, byte[] content)
        {
            var user = UserContext.Current.UserInfo;
            // The modifying user is recorded as null when there is no user info or the user is
            // anonymous.
            return this.DbContext.Rafts_WriteRaftItemAsync(this.RaftId, this.ApplicationId, (int)type, name, content, user == null || UserContext.Current.IsAnonymous ? null : user.Name);
        }
        public override Task DeleteRaftItemAsync(RaftItemType type, string name) => this.DbContext.Rafts_DeleteRaftItemAsync(this.RaftId, this.ApplicationId, (int)type, name);
        public Task RenameRaftItemAsync(RaftItemType type, string name, string newName) => this.DbContext.Rafts_RenameRaftItemAsync(this.RaftId, this.ApplicationId, (int)type, name, newName);

        /// <summary>
        /// The user argument is not used. With no context yet, nothing was read or written and
        /// there is nothing to commit.
        /// </summary>
        public override Task CommitAsync(IUserDirectoryUser user)
        {
            this.context?.CommitTransaction();
            return Task.CompletedTask;
        }

        /// <summary>
        /// An unknown application name throws. The scoped repository has its own context, so its
        /// writes are kept by its own CommitAsync, not by this one's.
        /// </summary>
        public override Task<RaftRepository2> GetProjectScopedRaftRepositoryAsync(string projectName)
        {
            var app = ApplicationCache.GetApplication(projectName) ?? throw new ArgumentException($"There is no application named \"{projectName}\".");
            return Task.FromResult<RaftRepository2>(new DatabaseRaftRepository2(this.RaftId, app.Application_Id));
        }

        /// <summary>
        /// Clearing the field makes a later call start a new context instead of using the disposed
        /// one.
        /// </summary>
        public override void Dispose()
        {
            this.context?.Dispose();
            this.context = null;
        }
    }
}
