using System;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    partial class Factory
    {
        /// <summary>
        /// The raft stored under <paramref name="raftId"/>: the database raft when it has no
        /// configuration, else the repository its persisted XML describes; null when there is no such raft.
        /// </summary>
        public static RaftRepository2 CreateRaft(RaftId raftId)
        {
            var row = DB.Rafts_GetRaft(raftId.Id, null);
            if (row == null)
                return null;
            if (row.Raft_Configuration == null)
                return new DatabaseRaftRepository2(row.Raft_Id);

            var raft = Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(row.Raft_Configuration, true);
            raft.RaftName = row.Raft_Name;
            return raft;
        }
        public static Task<RaftRepository2> CreateRaftAsync(RaftId raftId) => Task.FromResult(CreateRaft(raftId));

        /// <summary>
        /// The items of the application, in the raft the application names (the default raft when it
        /// names none).
        /// </summary>
        public static RaftRepository2 CreateApplicationRaft(ApplicationId applicationId)
        {
            var app = ApplicationCache.GetApplication(applicationId.Id) ?? throw new InvalidOperationException($"Application {applicationId.Id} was not found.");
            var raftId = (string.IsNullOrEmpty(app.Raft_Name) ? null : RaftId.FromName(app.Raft_Name)) ?? RaftId.DefaultRaftId;
            var raft = CreateRaft(raftId) ?? throw new InvalidOperationException($"Raft {app.Raft_Name ?? RaftItemId.DefaultRaftName} of application {app.Application_Name} was not found.");
            if (raft is DatabaseRaftRepository2 dbRaft)
                return new DatabaseRaftRepository2(dbRaft.RaftId, app.Application_Id);

            try
            {
                return raft.GetProjectScopedRaftRepositoryAsync(app.Application_Name).GetAwaiter().GetResult();
            }
            finally
            {
                raft.Dispose();
            }
        }
        public static Task<RaftRepository2> CreateApplicationRaftAsync(ApplicationId applicationId) => Task.FromResult(CreateApplicationRaft(applicationId));

        /// <summary>The raft that holds <paramref name="itemId"/>: its raft, scoped to its application when it has one.</summary>
        public static RaftRepository2 CreateRaftForItem(RaftItemId itemId)
        {
            var raft = CreateRaft(itemId.RaftId) ?? throw new InvalidOperationException($"Raft {itemId.RaftId.Id} was not found.");
            if (itemId.ApplicationId.IsGlobal)
                return raft;

            if (raft is DatabaseRaftRepository2 dbRaft)
                return new DatabaseRaftRepository2(dbRaft.RaftId, itemId.ApplicationId.Id);

            try
            {
                var app = ApplicationCache.GetApplication(itemId.ApplicationId.Id) ?? throw new InvalidOperationException($"Application {itemId.ApplicationId.Id} was not found.");
                return raft.GetProjectScopedRaftRepositoryAsync(app.Application_Name).GetAwaiter().GetResult();
            }
            finally
            {
                raft.Dispose();
            }
        }
    }
}
