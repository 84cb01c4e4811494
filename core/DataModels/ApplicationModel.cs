/*
 * Wraps one application id and defers each lookup until its property is first read. Each Lazy
 * caches its first result for the life of the model, so later database changes are not seen
 * through the same instance.
 */
using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.DataModels
{
    /// <summary>
    /// An application with what the release and build pages show of it, each read on first use
    /// through the given context (per call when none is given).
    /// </summary>
    public sealed class ApplicationModel
    {
        private readonly DB.Context db;
        private readonly Lazy<Applications_Extended> application;
        private readonly Lazy<ApplicationConfiguration> configuration;
        private readonly Lazy<List<Deployables_Extended>> deployables;
        private readonly Lazy<List<Releases_Slim>> activeReleases;

        public ApplicationModel(int applicationId, DB.Context db = null)
        {
            this.ApplicationId = new ApplicationId(applicationId);
            this.db = db ?? DB.Context.Default;
            // Read through ApplicationCache rather than the context, so this value ignores the db
            // argument.
            this.application = new Lazy<Applications_Extended>(() => ApplicationCache.GetApplication(this.ApplicationId));
            // Reading the configuration first loads Application. When TryCreate yields null, an
            // empty ApplicationConfiguration is used instead, so this property is never null.
            this.configuration = new Lazy<ApplicationConfiguration>(() => ApplicationConfiguration.TryCreate(this.Application) ?? new ApplicationConfiguration());
            // Captures the constructor's int argument rather than the ApplicationId wrapper.
            this.deployables = new Lazy<List<Deployables_Extended>>(() => this.db.Applications_GetDeployables(applicationId));
            this.activeReleases = new Lazy<List<Releases_Slim>>(() => this.db.Releases_GetReleasesSlim(applicationId, Data.Domains.ReleaseStatus.Active));
        }

        public ApplicationId ApplicationId { get; }
        public Applications_Extended Application => this.application.Value;
        public ApplicationConfiguration ApplicationConfiguration => this.configuration.Value;
        public List<Deployables_Extended> Deployables => this.deployables.Value;
        /// <summary>The application's active releases, newest first.</summary>
        public List<Releases_Slim> ActiveReleases => this.activeReleases.Value;
    }
}
