/*
 * Wraps one release row and loads each related set from the database only when it is first read,
 * keeping the result for later reads. Constructors taking an id look the release up first, through
 * the given context or the default one. Each loader checks for a missing release and then gives an
 * empty list or null instead of querying. Because the loaders are Lazy values with default thread
 * safety, each query runs at most once per instance, even if several threads read it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>
    /// A release with what its pages show of it: its builds, deployables, configuration file
    /// versions and notes, each read from the database on first use through the given context (per
    /// call when none is given).
    /// </summary>
    public sealed class ReleaseModel
    {
        /// <summary>
        /// The context every per-release query uses, except change scripts and issues; it is the
        /// default context when the caller passes null.
        /// </summary>
        private readonly DB.Context db;
        private readonly Lazy<List<Builds_Extended>> builds;
        private readonly Lazy<List<ReleaseDeployables_Extended>> deployables;
        private readonly Lazy<List<ReleaseConfigurationFiles>> configurationFiles;
        private readonly Lazy<List<ReleaseNotes_Extended>> notes;
        private readonly Lazy<List<ReleaseVariables>> variables;
        private readonly Lazy<ReleaseTemplate> template;
        private readonly Lazy<ApplicationModel> applicationModel;
        private readonly Lazy<List<DatabaseChangeScripts_Extended>> changeScripts;
        private readonly Lazy<List<Issues_Extended>> issues;
        private readonly Lazy<PipelineLoadResults> pipeline;

        public ReleaseModel(int releaseId)
            : this(releaseId, null)
        {
        }
        /// <summary>
        /// The lookup goes through the given context, or the default one when it is null; an id
        /// with no release leaves Release null, and every loader then skips its query.
        /// </summary>
        public ReleaseModel(int releaseId, DB.Context db)
            : this((db ?? DB.Context.Default).Releases_GetReleaseSlimById(releaseId), db)
        {
        }
        /// <summary>
        /// Only stores the release and builds the loaders here; no query runs until a property is
        /// first read.
        /// </summary>
        public ReleaseModel(Releases_Slim release, DB.Context db)
        {
            this.Release = release;
            this.db = db ?? DB.Context.Default;
            // A single builds query serves LatestBuilds, ActiveBuilds and DeployedBuild; the
            // latter two filter this cached list on each read.
            this.builds = new Lazy<List<Builds_Extended>>(() => this.Release == null ? new List<Builds_Extended>() : this.db.Builds_GetBuilds(this.Release.Application_Id, this.Release.Release_Number));
            this.deployables = new Lazy<List<ReleaseDeployables_Extended>>(() => this.Release == null ? new List<ReleaseDeployables_Extended>() : this.db.Releases_GetReleaseDeployables(null, this.Release.Release_Id));
            this.configurationFiles = new Lazy<List<ReleaseConfigurationFiles>>(() => this.Release == null ? new List<ReleaseConfigurationFiles>() : this.db.Releases_GetReleaseConfigurationFiles(this.Release.Release_Id));
            this.variables = new Lazy<List<ReleaseVariables>>(() => this.Release == null ? new List<ReleaseVariables>() : this.db.Variables_GetReleaseVariables(this.Release.Release_Id));
            // The template is read from the raft by the release's application id and template
            // name; with no release or an empty name this is null and nothing is loaded.
            this.template = new Lazy<ReleaseTemplate>(() => string.IsNullOrEmpty(this.Release?.ReleaseTemplate_Name) ? null : ReleaseTemplate.LoadFromRaft(new ApplicationId(this.Release.Application_Id), this.Release.ReleaseTemplate_Name).ReleaseTemplate);
            this.applicationModel = new Lazy<ApplicationModel>(() => this.Release == null ? null : new ApplicationModel(this.Release.Application_Id, this.db));
            this.pipeline = new Lazy<PipelineLoadResults>(() =>
            {
                // TryParse can give null, as with no release, and then a result carrying the "no
                // pipeline" message stands in for the cache lookup.
                var pipelineId = this.Release == null ? null : RaftItemId.TryParse(RaftItemType.Pipeline, this.Release.Application_Id, this.Release.Pipeline_Name);
                return pipelineId == null ? new PipelineLoadResults(null, null, "The release has no pipeline.") : PipelineCache.GetPipeline(pipelineId);
            });
            // These two loaders call DB directly rather than through this.db, so a context passed
            // to the constructor is not used for change scripts or issues.
            this.changeScripts = new Lazy<List<DatabaseChangeScripts_Extended>>(() => this.Release == null ? new List<DatabaseChangeScripts_Extended>() : DB.DatabaseChangeScripts_GetChangeScripts(this.Release.Application_Id, this.Release.Release_Number));
            this.issues = new Lazy<List<Issues_Extended>>(() => this.Release == null ? new List<Issues_Extended>() : DB.Issues_GetIssues(this.Release.Application_Id, this.Release.Release_Number));
            this.notes = new Lazy<List<ReleaseNotes_Extended>>(() => this.Release == null ? new List<ReleaseNotes_Extended>() : this.db.Releases_GetReleaseNotes(this.Release.Release_Id));
        }

        /// <summary>The release, or null when there is no such release.</summary>
        public Releases_Slim Release { get; }
        /// <summary>
        /// 0 stands for a missing release, here and in ApplicationId.
        /// </summary>
        public int ReleaseId => this.Release?.Release_Id ?? 0;
        public int ApplicationId => this.Release?.Application_Id ?? 0;

        /// <summary>The release's builds, newest first.</summary>
        public List<Builds_Extended> LatestBuilds => this.builds.Value;
        /// <summary>The release's active builds, newest first.</summary>
        public List<Builds_Extended> ActiveBuilds => this.builds.Value.Where(b => b.BuildStatus_Name == Data.Domains.BuildStatus.Active).ToList();
        /// <summary>The release's deployed build (the latest one), or null.</summary>
        public Builds_Extended DeployedBuild => this.builds.Value.FirstOrDefault(b => b.BuildStatus_Name == Data.Domains.BuildStatus.Deployed);

        /// <summary>
        /// These return the same cached list instance on every read, so a change a caller makes to
        /// one is seen by later readers of this model.
        /// </summary>
        public List<ReleaseDeployables_Extended> ReleaseDeployables => this.deployables.Value;
        public List<ReleaseConfigurationFiles> ReleaseConfigurationFiles => this.configurationFiles.Value;
        public List<ReleaseNotes_Extended> ReleaseNotes => this.notes.Value;
        public List<ReleaseVariables> Variables => this.variables.Value;
        /// <summary>The release template the release was made from, or null (none, or it can't be loaded).</summary>
        public ReleaseTemplate ReleaseTemplate => this.template.Value;
        public ApplicationModel ApplicationModel => this.applicationModel.Value;
        /// <summary>The release's database change scripts.</summary>
        public List<DatabaseChangeScripts_Extended> DatabaseChangeScripts => this.changeScripts.Value;
        /// <summary>The release's issues.</summary>
        public List<Issues_Extended> Issues => this.issues.Value;
        /// <summary>The release's pipeline as loaded (with the error when it can't be).</summary>
        public PipelineLoadResults PipelineLoadResults => this.pipeline.Value;
        /// <summary>
        /// Reading this property starts the pipeline load when it has not run yet, just as reading
        /// PipelineLoadResults does.
        /// </summary>
        public Pipeline Pipeline => this.PipelineLoadResults.Pipeline;

        /// <summary>Whether the signed-in user may manage the release.</summary>
        public bool CanManage => this.Release != null && WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageReleases, applicationId: this.Release.Application_Id);
    }
}
