using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Runs a retention policy: purges the executions (L), builds (B), releases (R) or build artifacts
    /// (A: marked purged, their files deleted; with orphaned artifacts also the stored files that no
    /// artifact names) that match the policy's filters and that it does not keep, and logs how many
    /// were purged. A simulation logs how many would be, and deletes nothing (the purge is rolled back).
    /// </summary>
    internal sealed class ActiveRetentionPolicyExecution : ActiveLoggedExecution
    {
        private readonly RetentionPolicies_Extended policy;
        private readonly bool simulation;

        public ActiveRetentionPolicyExecution(RetentionPolicyExecutions execution, RetentionPolicies_Extended policy)
            : base(execution.Execution_Id)
        {
            this.policy = policy;
            this.simulation = execution.Simulation_Indicator;
        }

        public override string Description => $"Retention policy execution ({this.ExecutionId}) of {this.policy.RetentionPolicy_Name}";

        protected override async Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken)
        {
            logger.LogInformation($"Running retention policy \"{this.policy.RetentionPolicy_Name}\" (purge type {this.policy.PurgeType_Code}){(this.simulation ? " as a simulation: nothing is deleted" : "")}.");
            var purged = this.simulation ? "Would purge" : "Purged";
            var files = new List<string>();
            using (var db = new DB.Context(true))
            {
                switch (this.policy.PurgeType_Code)
                {
                    case "L":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeExecutionsAsync(this.policy).ConfigureAwait(false)} execution(s) with their logs.");
                        break;
                    case "B":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeBuildsAsync(this.policy).ConfigureAwait(false)} build(s).");
                        break;
                    case "R":
                        logger.LogInformation($"{purged} {await db.RetentionPurge_PurgeReleasesAsync(this.policy).ConfigureAwait(false)} release(s).");
                        break;
                    case "A":
                        var artifacts = await this.GetArtifactsToPurgeAsync(db).ConfigureAwait(false);
                        foreach (var artifact in artifacts)
                        {
                            await db.RetentionPurge_MarkArtifactPurgedAsync(artifact.BuildId, artifact.Name).ConfigureAwait(false);
                            files.Add(artifact.FullPath);
                        }
                        logger.LogInformation($"{purged} {artifacts.Count} artifact(s).");
                        if (this.policy.PurgeOrphanedArtifacts_Indicator == true)
                        {
                            var orphaned = GetOrphanedArtifactFiles(db);
                            files.AddRange(orphaned);
                            logger.LogInformation($"{purged} {orphaned.Count} orphaned artifact file(s).");
                        }
                        break;
                    default:
                        logger.LogInformation($"Nothing to purge: there is no data of purge type {this.policy.PurgeType_Code}.");
                        break;
                }
                if (this.simulation)
                    return null;
                db.CommitTransaction();
            }

            foreach (var file in files.Where(File.Exists))
            {
                File.Delete(file);
                if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(file)).Any())
                    Directory.Delete(Path.GetDirectoryName(file));
            }
            return null;
        }

        /// <summary>
        /// The artifacts of the policy's filters that it does not keep: kept are the newest
        /// Retention_Count, those of the last Retention_Days_Count days and the newest up to
        /// Retention_Size MB of files, as far as each limit is set.
        /// </summary>
        private async Task<List<Artifact>> GetArtifactsToPurgeAsync(DB.Context db)
        {
            var purge = new List<Artifact>();
            int count = 0;
            long size = 0;
            foreach (var artifact in (await db.RetentionPurge_GetArtifactsAsync(this.policy).ConfigureAwait(false)).Select(a => new Artifact(a)))
            {
                count++;
                size += await artifact.GetFileSizeAsync().ConfigureAwait(false) ?? 0;
                bool kept = (this.policy.Retention_Count != null && count <= this.policy.Retention_Count)
                    || (this.policy.Retention_Days_Count != null && artifact.Created.ToUniversalTime() > DateTime.UtcNow.AddDays(-this.policy.Retention_Days_Count.Value))
                    || (this.policy.Retention_Size != null && size <= this.policy.Retention_Size * 1048576);
                if (!kept)
                    purge.Add(artifact);
            }
            return purge;
        }

        /// <summary>The files in the artifact library's build folders that no artifact of that build names.</summary>
        private static List<string> GetOrphanedArtifactFiles(DB.Context db)
        {
            var orphaned = new List<string>();
            var basePath = BuildMasterConfig.Artifacts.BasePath;
            if (!Directory.Exists(basePath))
                return orphaned;
            foreach (var folder in Directory.GetDirectories(basePath))
            {
                if (!int.TryParse(Path.GetFileName(folder), out int buildId))
                    continue;
                var names = new HashSet<string>(db.Artifacts_GetBuildArtifacts(buildId).Select(a => a.Artifact_Name + ".zip"));
                orphaned.AddRange(Directory.GetFiles(folder).Where(f => !names.Contains(Path.GetFileName(f))));
            }
            return orphaned;
        }
    }
}
