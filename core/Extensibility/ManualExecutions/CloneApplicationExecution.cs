/*
 * Copies an existing application within one database context. First it checks that the source
 * exists and that the new name is free. Then it creates the application, copies the deployables,
 * their dependencies, the raft items and the variables, commits, and clears the application cache.
 * The dependency and variable steps depend on the new deployable IDs from the deployable step, so
 * they must come after it.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// A manual execution that copies an application under a new name: its settings, deployables,
    /// scripts and pipelines (its raft items) and its variables, without history (stored as
    /// persisted object XML).
    /// </summary>
    public sealed class CloneApplicationExecution : GeneralExecutions.GeneralExecution
    {
        public int ApplicationId { get; set; }
        public string NewApplicationName { get; set; }
        public string RaftName { get; set; }
        public string CreatedByUserName { get; set; }

        /// <summary>The user who asked for the clone; only the name is kept.</summary>
        public IUserDirectoryUser CreatedByUser
        {
            // Only the name is kept; setting a null user clears CreatedByUserName.
            set => this.CreatedByUserName = value?.Name;
        }

        public void Execute(ILogger logger)
        {
            var source = DB.Applications_GetApplication(this.ApplicationId, null).Applications_Extended.FirstOrDefault()
                ?? throw new InvalidOperationException($"Application {this.ApplicationId} was not found.");
            if (string.IsNullOrWhiteSpace(this.NewApplicationName))
                throw new InvalidOperationException("A name for the new application is required.");
            if (DB.Applications_GetApplication(null, this.NewApplicationName).Applications_Extended.Any())
                throw new InvalidOperationException($"Application {this.NewApplicationName} already exists.");

            logger.LogInformation($"Cloning {source.Application_Name} to {this.NewApplicationName}...");
            // Every write below uses this one context, and its transaction is committed only after
            // the last copy step.
            using (var db = new DB.Context(true))
            {
                // The copy takes the source's schemes, group, description, configuration and
                // artifact storage. It uses the source's raft unless RaftName is set, and records
                // the same user as both creator and last modifier.
                var newId = db.Applications_CreateApplication(
                    this.NewApplicationName,
                    source.ReleaseNumber_Scheme_Name,
                    source.BuildNumber_Scheme_Name,
                    source.ApplicationGroup_Id,
                    this.CreatedByUserName,
                    DateTime.UtcNow,
                    this.CreatedByUserName,
                    DateTime.UtcNow,
                    source.Application_Description,
                    source.ApplicationConfiguration_Xml,
                    string.IsNullOrEmpty(this.RaftName) ? source.Raft_Name : this.RaftName,
                    source.ArtifactStorage_AssetDirectory_Name
                ).Value;

                // Maps each source deployable ID to the ID of its copy; the dependency and
                // variable steps translate IDs through this map.
                var deployableIds = db.Applications_GetDeployables(source.Application_Id)
                    .ToDictionary(d => d.Deployable_Id, d => db.Applications_CreateOrUpdateDeployable(newId, d.Deployable_Name, null));
                logger.LogInformation($"Copied {deployableIds.Count} deployables.");

                foreach (var d in db.Applications_GetDeployableDependencies(source.Application_Id, null).GroupBy(d => d.Deployable_Id))
                {
                    // Keeps only dependencies on the source's own deployables, each one given as
                    // its new ID. For example, if copies 15, 17 and 19 were made of 5, 7 and 9,
                    // and 5 depends on 7 and 9, then 15 gets "17,19".
                    var ids = d.Where(x => deployableIds.ContainsKey(x.DependsOn_Deployable_Id)).Select(x => deployableIds[x.DependsOn_Deployable_Id]);
                    db.Applications_SetDeployableDependencies(deployableIds[d.Key], string.Join(",", ids));
                }

                var items = db.Applications_CopyRaftItems(source.Application_Id, newId);
                logger.LogInformation($"Copied {items} scripts, pipelines and other raft items.");

                // Application variables are recreated under the new application ID. Then each
                // copied deployable's variables are recreated under its new deployable ID.
                var variables = db.Variables_GetVariablesForScope(applicationId: source.Application_Id);
                foreach (var v in variables)
                    db.Variables_CreateOrUpdateVariable(v.Variable_Name, v.ValueType_Code, v.Variable_Value, null, null, null, null, newId, null, v.Sensitive_Indicator, v.EvaluateVariables_Indicator);
                foreach (var d in deployableIds)
                {
                    foreach (var v in db.Variables_GetVariablesForScope(deployableId: d.Key))
                        db.Variables_CreateOrUpdateVariable(v.Variable_Name, v.ValueType_Code, v.Variable_Value, null, null, null, null, null, d.Value, v.Sensitive_Indicator, v.EvaluateVariables_Indicator);
                }
                // The count covers only the application-level variables.
                logger.LogInformation($"Copied {variables.Count} application variables.");

                db.CommitTransaction();
                logger.LogInformation($"Application {this.NewApplicationName} (id {newId}) was created.");
            }

            ApplicationCache.Invalidate();
        }
    }
}
