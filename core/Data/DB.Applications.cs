/*
 * Reads and writes applications and their deployables in PostgreSQL. Static DB members forward to
 * Context.Default, whose methods join shared column and FROM fragments to per-method filters.
 * Optional filters are written as "@p::type IS NULL OR ...", so a null argument drops that
 * condition, and the casts give PostgreSQL a type for a parameter that arrives as null.
 * Applications are switched off and on through Active_Indicator, which the list and search queries
 * check. Deployables belong to one application, can be imported into others, and carry dependency
 * links that the shared deployable query counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        public static partial class Outputs
        {
            /// <summary>
            /// Result of the two-statement application lookup: the matching applications and the
            /// deployables of the matched application. Deconstruct lets callers write var (apps,
            /// deployables) = ... in one step.
            /// </summary>
            public sealed class Applications_GetApplication
            {
                /// <summary>
                /// Every application that the id, or the case-insensitive name, matched.
                /// </summary>
                public List<Applications_Extended> Applications_Extended { get; set; }
                /// <summary>
                /// Deployables of the single application id chosen by the lookup's subquery,
                /// ordered by name.
                /// </summary>
                public List<Deployables_Extended> Deployables_Extended { get; set; }

                public void Deconstruct(out List<Applications_Extended> applications, out List<Deployables_Extended> deployables)
                {
                    applications = this.Applications_Extended;
                    deployables = this.Deployables_Extended;
                }
            }
        }

        /// <summary>
        /// Passes a null name, so the lookup goes by applicationId.Id alone.
        /// </summary>
        public static Outputs.Applications_GetApplication Applications_GetApplication(ApplicationId applicationId) => Context.Default.Applications_GetApplication(applicationId.Id, null);
        /// <summary>
        /// The query matches by id when Application_Id is given, and otherwise by lower-cased name,
        /// so (null, "MyApp") finds "myapp". The deployable statement repeats that match in a LIMIT
        /// 1 subquery so that = compares against a single id. With both arguments null, neither
        /// branch can match and both lists come back empty.
        /// </summary>
        public static Outputs.Applications_GetApplication Applications_GetApplication(int? Application_Id = null, string Application_Name = null) => Context.Default.Applications_GetApplication(Application_Id, Application_Name);
        public static Task<Outputs.Applications_GetApplication> Applications_GetApplicationAsync(int? Application_Id = null, string Application_Name = null) => Context.Default.Applications_GetApplicationAsync(Application_Id, Application_Name);
        public static List<Applications_Extended> Applications_GetApplications(int? ApplicationGroup_Id = null, bool? IncludeInactive_Indicator = null) => Context.Default.Applications_GetApplications(ApplicationGroup_Id, IncludeInactive_Indicator);
        public static Task<List<Applications_Extended>> Applications_GetApplicationsAsync(int? ApplicationGroup_Id = null, bool? IncludeInactive_Indicator = null) => Context.Default.Applications_GetApplicationsAsync(ApplicationGroup_Id, IncludeInactive_Indicator);
        public static List<Applications_Slim> Applications_SearchApplications(string searchTerm = null) => Context.Default.Applications_SearchApplications(searchTerm);
        public static Task<List<Applications_Slim>> Applications_SearchApplicationsAsync(string searchTerm = null) => Context.Default.Applications_SearchApplicationsAsync(searchTerm);
        public static List<Applications_Slim> Applications_GetSpecifiedApplications(string Application_Ids_Csv) => Context.Default.Applications_GetSpecifiedApplications(Application_Ids_Csv);
        /// <summary>
        /// The async and synchronous create forms share one SQL text and return the new
        /// Application_Id from RETURNING.
        /// </summary>
        public static Task<int?> Applications_CreateApplicationAsync(string Application_Name, string ReleaseNumber_Scheme_Name, string BuildNumber_Scheme_Name, int? ApplicationGroup_Id, string CreatedBy_User_Name, DateTime? CreatedOn_Date, string ModifiedBy_User_Name, DateTime? ModifiedOn_Date, string Application_Description, string Application_PersistedConfiguration, string Raft_Name, string ArtifactStorage_AssetDirectory_Name)
            => Context.Default.Applications_CreateApplicationAsync(Application_Name, ReleaseNumber_Scheme_Name, BuildNumber_Scheme_Name, ApplicationGroup_Id, CreatedBy_User_Name, CreatedOn_Date, ModifiedBy_User_Name, ModifiedOn_Date, Application_Description, Application_PersistedConfiguration, Raft_Name, ArtifactStorage_AssetDirectory_Name);
        public static int? Applications_CreateApplication(string Application_Name, string ReleaseNumber_Scheme_Name, string BuildNumber_Scheme_Name, int? ApplicationGroup_Id, string CreatedBy_User_Name, DateTime? CreatedOn_Date, string ModifiedBy_User_Name, DateTime? ModifiedOn_Date, string Application_Description, string Application_PersistedConfiguration, string Raft_Name, string ArtifactStorage_AssetDirectory_Name)
            => Context.Default.Applications_CreateApplication(Application_Name, ReleaseNumber_Scheme_Name, BuildNumber_Scheme_Name, ApplicationGroup_Id, CreatedBy_User_Name, CreatedOn_Date, ModifiedBy_User_Name, ModifiedOn_Date, Application_Description, Application_PersistedConfiguration, Raft_Name, ArtifactStorage_AssetDirectory_Name);
        public static void Applications_EditApplication(int? Application_Id, string Application_Name, string Application_Description, int? ApplicationGroup_Id, string ArtifactStorage_AssetDirectory_Name, string BuildNumber_Scheme_Name, string Application_PersistedConfiguration, string Raft_Name)
            => Context.Default.Applications_EditApplication(Application_Id, Application_Name, Application_Description, ApplicationGroup_Id, ArtifactStorage_AssetDirectory_Name, BuildNumber_Scheme_Name, Application_PersistedConfiguration, Raft_Name);
        /// <summary>The form the application pages call with an <see cref="ApplicationId"/>; the arguments are those of the other form, in the same order.</summary>
        public static void Applications_EditApplication(ApplicationId applicationId, string applicationName, string applicationDescription, int? applicationGroup_Id, string extensionConfigurerArgs, string packageNameFormatString, string changeScriptPath, string stepDefinitionsPath)
            => Context.Default.Applications_EditApplication(applicationId.Id, applicationName, applicationDescription, applicationGroup_Id, extensionConfigurerArgs, packageNameFormatString, changeScriptPath, stepDefinitionsPath);
        public static Task Applications_EditApplicationAsync(int? Application_Id, string Application_Name, string Application_Description, int? ApplicationGroup_Id, string ArtifactStorage_AssetDirectory_Name, string BuildNumber_Scheme_Name, string Application_PersistedConfiguration, string Raft_Name)
            => Context.Default.Applications_EditApplicationAsync(Application_Id, Application_Name, Application_Description, ApplicationGroup_Id, ArtifactStorage_AssetDirectory_Name, BuildNumber_Scheme_Name, Application_PersistedConfiguration, Raft_Name);
        public static void Applications_DeactivateApplication(int Application_Id) => Context.Default.Applications_DeactivateApplication(Application_Id);
        public static void Applications_ReactivateApplication(int Application_Id) => Context.Default.Applications_ReactivateApplication(Application_Id);
        public static Task Applications_ReactivateApplicationAsync(int Application_Id) => Context.Default.Applications_ReactivateApplicationAsync(Application_Id);
        public static Task Applications_PurgeApplicationDataAsync(int Application_Id) => Context.Default.Applications_PurgeApplicationDataAsync(Application_Id);
        /// <summary>
        /// DISTINCT ON (application, environment) keeps the first row of each pair under the ORDER
        /// BY, which PostgreSQL requires to begin with those same columns. The rest of the ordering
        /// makes that row the one with the latest Start_Date, and the higher Execution_Id wins a
        /// tie. Executions with no Environment_Id are left out. Release_Name falls back to
        /// Release_Number when the release has no name. Both filters are optional.
        /// </summary>
        public static Task<List<Applications_LatestEnvironmentExecutions>> Applications_GetLatestEnvironmentExecutionsAsync(int? Application_Id, int? ApplicationGroup_Id) => Context.Default.Applications_GetLatestEnvironmentExecutionsAsync(Application_Id, ApplicationGroup_Id);

        public static List<Deployables_Extended> Applications_GetDeployables(int? applicationId = null) => Context.Default.Applications_GetDeployables(applicationId);
        public static List<Deployables_Extended> Applications_GetDeployable(int? deployableId) => Context.Default.Applications_GetDeployable(deployableId);
        public static List<Deployables_Extended> Applications_FindDeployables(string deployableName, int? maxCount = null) => Context.Default.Applications_FindDeployables(deployableName, maxCount);
        public static List<ImportedDeployables_Extended> Applications_GetImportedDeployables(int? applicationId) => Context.Default.Applications_GetImportedDeployables(applicationId);
        /// <summary>
        /// Both filters are optional: deployableId alone gives one deployable's links,
        /// applicationId alone gives the links of all that application's deployables, and both null
        /// gives every link.
        /// </summary>
        public static List<DeployableDependencies> Applications_GetDeployableDependencies(int? applicationId, int? deployableId) => Context.Default.Applications_GetDeployableDependencies(applicationId, deployableId);
        public static void Applications_SetDeployableDependencies(int? deployableId, string dependsOnDeployableIdsCsv) => Context.Default.Applications_SetDeployableDependencies(deployableId, dependsOnDeployableIdsCsv);
        /// <summary>
        /// When an id is given, only the name changes and applicationId is ignored, so a deployable
        /// is not moved to another application by this call.
        /// </summary>
        public static int Applications_CreateOrUpdateDeployable(int? applicationId, string deployableName, int? deployableId) => Context.Default.Applications_CreateOrUpdateDeployable(applicationId, deployableName, deployableId);
        /// <summary>
        /// Records that applicationId uses deployableId from another application;
        /// GetImportedDeployables reads these links back.
        /// </summary>
        public static void Applications_AddImportedDeployable(int? deployableId, int? applicationId) => Context.Default.Applications_AddImportedDeployable(deployableId, applicationId);
        public static void Applications_DeleteImportedDeployable(int? deployableId, int? applicationId) => Context.Default.Applications_DeleteImportedDeployable(deployableId, applicationId);
        public static void Applications_PurgeDeployableData(int deployableId, bool includeChangeScripts, bool includeConfigFiles, bool includeArtifacts, string changeScriptGroupName) => Context.Default.Applications_PurgeDeployableData(deployableId, includeChangeScripts, includeConfigFiles, includeArtifacts, changeScriptGroupName);

        partial class Context
        {
            /// <summary>
            /// Shared column list. The Application_PersistedConfiguration argument of the write
            /// methods maps to the ApplicationConfiguration_Xml column read here.
            /// </summary>
            private const string ApplicationColumns = "a.Application_Id, a.Application_Name, a.Application_Description, a.ApplicationGroup_Id, g.ApplicationGroup_Name, a.Active_Indicator,"
                + " a.BuildNumber_Scheme_Name, a.ReleaseNumber_Scheme_Name, a.ArtifactStorage_AssetDirectory_Name, a.ApplicationConfiguration_Xml, a.Raft_Name,"
                + " a.CreatedBy_User_Name, a.CreatedOn_Date, a.ModifiedBy_User_Name, a.ModifiedOn_Date";
            /// <summary>
            /// LEFT JOIN so applications without a group are still returned, with a null
            /// ApplicationGroup_Name.
            /// </summary>
            private const string ApplicationFrom = " FROM Applications a LEFT JOIN ApplicationGroups g ON g.ApplicationGroup_Id = a.ApplicationGroup_Id";
            /// <summary>
            /// Narrow SELECT for pickers and search. It already includes ApplicationFrom, so
            /// callers append only WHERE and ORDER BY.
            /// </summary>
            private const string SlimColumns = "SELECT a.Application_Id, a.Application_Name, a.ApplicationGroup_Id, g.ApplicationGroup_Name, a.Active_Indicator" + ApplicationFrom;
            /// <summary>
            /// Each deployable row carries two correlated counts: Dependencies_Count is how many
            /// deployables it depends on, and Dependants_Count is how many depend on it. COUNT(*)
            /// returns bigint in PostgreSQL, so ::int brings each count down to a 32-bit integer.
            /// The inner JOIN to Applications drops any deployable whose application row is absent.
            /// </summary>
            private const string DeployableSelect = "SELECT d.Deployable_Id, d.Deployable_Name, d.Application_Id, a.Application_Name,"
                + " (SELECT COUNT(*) FROM DeployableDependencies x WHERE x.Deployable_Id = d.Deployable_Id)::int AS Dependencies_Count,"
                + " (SELECT COUNT(*) FROM DeployableDependencies x WHERE x.DependsOn_Deployable_Id = d.Deployable_Id)::int AS Dependants_Count"
                + " FROM Deployables d JOIN Applications a ON a.Application_Id = d.Application_Id";

            /// <summary>
            /// The application by id, else by name (any case), and its own deployables.
            /// </summary>
            public Outputs.Applications_GetApplication Applications_GetApplication(int? Application_Id = null, string Application_Name = null) => this.QueryMultiple(
                "SELECT " + ApplicationColumns + ApplicationFrom + " WHERE (@Application_Id::int IS NOT NULL AND a.Application_Id = @Application_Id) OR (@Application_Id::int IS NULL AND lower(a.Application_Name) = lower(@Application_Name::text));"
                + DeployableSelect + " WHERE d.Application_Id = (SELECT a.Application_Id FROM Applications a WHERE (@Application_Id::int IS NOT NULL AND a.Application_Id = @Application_Id) OR (@Application_Id::int IS NULL AND lower(a.Application_Name) = lower(@Application_Name::text)) LIMIT 1) ORDER BY d.Deployable_Name",
                new { Application_Id, Application_Name },
                g =>
                {
                    // The Read calls must follow the order of the statements in the batch,
                    // applications first and then deployables. Swapping them would map each result
                    // set onto the wrong type.
                    var result = new Outputs.Applications_GetApplication
                    {
                        Applications_Extended = g.Read<Applications_Extended>().ToList(),
                        Deployables_Extended = g.Read<Deployables_Extended>().ToList()
                    };
                    // Every matched application gets the same list instance, so a change to one
                    // application's list shows in the others.
                    foreach (var app in result.Applications_Extended)
                        app.Deployables_Extended = result.Deployables_Extended;
                    return result;
                });
            /// <summary>
            /// Wraps the synchronous lookup in Task.Run, so the whole lookup, including the
            /// blocking database call, runs on a thread-pool thread.
            /// </summary>
            public Task<Outputs.Applications_GetApplication> Applications_GetApplicationAsync(int? Application_Id = null, string Application_Name = null) => Task.Run(() => this.Applications_GetApplication(Application_Id, Application_Name));

            /// <summary>
            /// Applications (active ones only unless inactive ones are asked for), in the group if given.
            /// </summary>
            public List<Applications_Extended> Applications_GetApplications(int? ApplicationGroup_Id = null, bool? IncludeInactive_Indicator = null) => this.Query<Applications_Extended>(GetApplicationsSql, new { ApplicationGroup_Id, IncludeInactive_Indicator });
            public Task<List<Applications_Extended>> Applications_GetApplicationsAsync(int? ApplicationGroup_Id = null, bool? IncludeInactive_Indicator = null) => this.QueryAsync<Applications_Extended>(GetApplicationsSql, new { ApplicationGroup_Id, IncludeInactive_Indicator });
            /// <summary>
            /// COALESCE turns a null IncludeInactive_Indicator into FALSE, so null and false both
            /// return active applications only. For example, (2, null) gives the active
            /// applications of group 2, and (null, true) gives every application.
            /// </summary>
            private const string GetApplicationsSql = "SELECT " + ApplicationColumns + ApplicationFrom
                + " WHERE (a.Active_Indicator OR COALESCE(@IncludeInactive_Indicator::boolean, FALSE)) AND (@ApplicationGroup_Id::int IS NULL OR a.ApplicationGroup_Id = @ApplicationGroup_Id) ORDER BY a.Application_Name";

            /// <summary>
            /// Active applications whose name contains the search term (any case); every active one without a term.
            /// </summary>
            public List<Applications_Slim> Applications_SearchApplications(string searchTerm = null) => this.Query<Applications_Slim>(SearchApplicationsSql, new { searchTerm });
            public Task<List<Applications_Slim>> Applications_SearchApplicationsAsync(string searchTerm = null) => this.QueryAsync<Applications_Slim>(SearchApplicationsSql, new { searchTerm });
            /// <summary>
            /// A null or empty term makes the first test true and lists every active application.
            /// Otherwise strpos on lowered names is a substring test, so "web" finds "MyWebApp". A
            /// term made of spaces is searched for as it stands, not treated as empty.
            /// </summary>
            private const string SearchApplicationsSql = SlimColumns + " WHERE a.Active_Indicator AND (COALESCE(@searchTerm::text, '') = '' OR strpos(lower(a.Application_Name), lower(@searchTerm::text)) > 0) ORDER BY a.Application_Name";

            /// <summary>
            /// The active applications of a comma-separated list of ids, such as "3,7".
            /// </summary>
            public List<Applications_Slim> Applications_GetSpecifiedApplications(string Application_Ids_Csv) => this.Query<Applications_Slim>(
                SlimColumns + " WHERE a.Active_Indicator AND a.Application_Id = ANY(@ids) ORDER BY a.Application_Name",
                new { ids = ParseIdList(Application_Ids_Csv) });

            public int? Applications_CreateApplication(string Application_Name, string ReleaseNumber_Scheme_Name, string BuildNumber_Scheme_Name, int? ApplicationGroup_Id, string CreatedBy_User_Name, DateTime? CreatedOn_Date, string ModifiedBy_User_Name, DateTime? ModifiedOn_Date, string Application_Description, string Application_PersistedConfiguration, string Raft_Name, string ArtifactStorage_AssetDirectory_Name)
                => this.Scalar<int?>(CreateApplicationSql, new { Application_Name, ReleaseNumber_Scheme_Name, BuildNumber_Scheme_Name, ApplicationGroup_Id, CreatedBy_User_Name, CreatedOn_Date, ModifiedBy_User_Name, ModifiedOn_Date, Application_Description, Application_PersistedConfiguration, Raft_Name, ArtifactStorage_AssetDirectory_Name });
            /// <summary>
            /// Same SQL and parameters as the synchronous create, sent through ScalarAsync.
            /// </summary>
            public Task<int?> Applications_CreateApplicationAsync(string Application_Name, string ReleaseNumber_Scheme_Name, string BuildNumber_Scheme_Name, int? ApplicationGroup_Id, string CreatedBy_User_Name, DateTime? CreatedOn_Date, string ModifiedBy_User_Name, DateTime? ModifiedOn_Date, string Application_Description, string Application_PersistedConfiguration, string Raft_Name, string ArtifactStorage_AssetDirectory_Name)
                => this.ScalarAsync<int?>(CreateApplicationSql, new { Application_Name, ReleaseNumber_Scheme_Name, BuildNumber_Scheme_Name, ApplicationGroup_Id, CreatedBy_User_Name, CreatedOn_Date, ModifiedBy_User_Name, ModifiedOn_Date, Application_Description, Application_PersistedConfiguration, Raft_Name, ArtifactStorage_AssetDirectory_Name });
            /// <summary>
            /// New applications always start active. A null creation or modification date becomes
            /// now(), so passing null for both stamps both with the insert time.
            /// Application_PersistedConfiguration is stored in ApplicationConfiguration_Xml.
            /// </summary>
            private const string CreateApplicationSql = "INSERT INTO Applications (Application_Name, ReleaseNumber_Scheme_Name, BuildNumber_Scheme_Name, ApplicationGroup_Id, CreatedBy_User_Name, CreatedOn_Date,"
                + " ModifiedBy_User_Name, ModifiedOn_Date, Application_Description, ApplicationConfiguration_Xml, Raft_Name, ArtifactStorage_AssetDirectory_Name, Active_Indicator)"
                + " VALUES (@Application_Name, @ReleaseNumber_Scheme_Name, @BuildNumber_Scheme_Name, @ApplicationGroup_Id, @CreatedBy_User_Name, COALESCE(@CreatedOn_Date::timestamptz, now()),"
                + " @ModifiedBy_User_Name, COALESCE(@ModifiedOn_Date::timestamptz, now()), @Application_Description, @Application_PersistedConfiguration, @Raft_Name, @ArtifactStorage_AssetDirectory_Name, TRUE)"
                + " RETURNING Application_Id";

            /// <summary>
            /// Sets the name, description and group; the asset directory, build number scheme,
            /// configuration and raft keep their values when null is passed.
            /// </summary>
            public void Applications_EditApplication(int? Application_Id, string Application_Name, string Application_Description, int? ApplicationGroup_Id, string ArtifactStorage_AssetDirectory_Name, string BuildNumber_Scheme_Name, string Application_PersistedConfiguration, string Raft_Name)
                => this.Execute(EditApplicationSql, new { Application_Id, Application_Name, Application_Description, ApplicationGroup_Id, ArtifactStorage_AssetDirectory_Name, BuildNumber_Scheme_Name, Application_PersistedConfiguration, Raft_Name });
            public Task Applications_EditApplicationAsync(int? Application_Id, string Application_Name, string Application_Description, int? ApplicationGroup_Id, string ArtifactStorage_AssetDirectory_Name, string BuildNumber_Scheme_Name, string Application_PersistedConfiguration, string Raft_Name)
                => this.ExecuteAsync(EditApplicationSql, new { Application_Id, Application_Name, Application_Description, ApplicationGroup_Id, ArtifactStorage_AssetDirectory_Name, BuildNumber_Scheme_Name, Application_PersistedConfiguration, Raft_Name });
            /// <summary>
            /// Application_Name is also wrapped in COALESCE, so a null name keeps the current one,
            /// while description and group are assigned directly and a null clears them.
            /// ModifiedOn_Date becomes now() on every call, and ModifiedBy_User_Name is left as it
            /// was. An id that matches no row updates nothing.
            /// </summary>
            private const string EditApplicationSql = "UPDATE Applications SET Application_Name = COALESCE(@Application_Name, Application_Name), Application_Description = @Application_Description, ApplicationGroup_Id = @ApplicationGroup_Id,"
                + " ArtifactStorage_AssetDirectory_Name = COALESCE(@ArtifactStorage_AssetDirectory_Name, ArtifactStorage_AssetDirectory_Name), BuildNumber_Scheme_Name = COALESCE(@BuildNumber_Scheme_Name, BuildNumber_Scheme_Name),"
                + " ApplicationConfiguration_Xml = COALESCE(@Application_PersistedConfiguration, ApplicationConfiguration_Xml), Raft_Name = COALESCE(@Raft_Name, Raft_Name), ModifiedOn_Date = now()"
                + " WHERE Application_Id = @Application_Id";

            /// <summary>
            /// Only the flag and ModifiedOn_Date change. GetApplications without IncludeInactive,
            /// SearchApplications and GetSpecifiedApplications then skip this application, while
            /// GetApplication by id or name still finds it.
            /// </summary>
            public void Applications_DeactivateApplication(int Application_Id) => this.Execute("UPDATE Applications SET Active_Indicator = FALSE, ModifiedOn_Date = now() WHERE Application_Id = @Application_Id", new { Application_Id });
            public void Applications_ReactivateApplication(int Application_Id) => this.Execute(ReactivateSql, new { Application_Id });
            public Task Applications_ReactivateApplicationAsync(int Application_Id) => this.ExecuteAsync(ReactivateSql, new { Application_Id });
            /// <summary>
            /// Makes the application visible again to the list and search queries and stamps
            /// ModifiedOn_Date.
            /// </summary>
            private const string ReactivateSql = "UPDATE Applications SET Active_Indicator = TRUE, ModifiedOn_Date = now() WHERE Application_Id = @Application_Id";

            /// <summary>
            /// Deletes the application with everything recorded for it (its releases, builds, executions
            /// and deployables go with it).
            /// </summary>
            public Task Applications_PurgeApplicationDataAsync(int Application_Id) => this.ExecuteAsync("DELETE FROM Applications WHERE Application_Id = @Application_Id", new { Application_Id });

            /// <summary>
            /// Each application's latest deployment execution to each environment.
            /// </summary>
            public Task<List<Applications_LatestEnvironmentExecutions>> Applications_GetLatestEnvironmentExecutionsAsync(int? Application_Id, int? ApplicationGroup_Id) => this.QueryAsync<Applications_LatestEnvironmentExecutions>(
                "SELECT DISTINCT ON (e.Application_Id, e.Environment_Id) e.Application_Id, a.Application_Name, e.Environment_Id, e.Execution_Id, e.ExecutionRunState_Code, e.ExecutionStatus_Code,"
                + " e.Start_Date AS ExecutionStart_Date, e.End_Date AS ExecutionEnd_Date, e.Release_Id, r.Release_Number, COALESCE(r.Release_Name, r.Release_Number) AS Release_Name, e.Build_Id, b.Build_Number"
                + " FROM Executions e JOIN Applications a ON a.Application_Id = e.Application_Id LEFT JOIN Releases r ON r.Release_Id = e.Release_Id LEFT JOIN Builds b ON b.Build_Id = e.Build_Id"
                + " WHERE e.Environment_Id IS NOT NULL AND (@Application_Id::int IS NULL OR e.Application_Id = @Application_Id) AND (@ApplicationGroup_Id::int IS NULL OR a.ApplicationGroup_Id = @ApplicationGroup_Id)"
                + " ORDER BY e.Application_Id, e.Environment_Id, e.Start_Date DESC, e.Execution_Id DESC",
                new { Application_Id, ApplicationGroup_Id });

            /// <summary>Every deployable, or the application's own.</summary>
            public List<Deployables_Extended> Applications_GetDeployables(int? applicationId = null) => this.Query<Deployables_Extended>(
                DeployableSelect + " WHERE @applicationId::int IS NULL OR d.Application_Id = @applicationId ORDER BY a.Application_Name, d.Deployable_Name", new { applicationId });
            /// <summary>
            /// Returns a list rather than a single row; the list is empty when no deployable has
            /// that id.
            /// </summary>
            public List<Deployables_Extended> Applications_GetDeployable(int? deployableId) => this.Query<Deployables_Extended>(DeployableSelect + " WHERE d.Deployable_Id = @deployableId", new { deployableId });
            /// <summary>
            /// Matches the whole name, ignoring case, across every application, lowest id first. A
            /// null maxCount becomes LIMIT NULL, which PostgreSQL treats as no limit.
            /// </summary>
            public List<Deployables_Extended> Applications_FindDeployables(string deployableName, int? maxCount = null) => this.Query<Deployables_Extended>(
                DeployableSelect + " WHERE lower(d.Deployable_Name) = lower(@deployableName) ORDER BY d.Deployable_Id LIMIT @maxCount", new { deployableName, maxCount });
            /// <summary>
            /// Lists deployables owned by other applications and imported into this one. The
            /// ImportedFrom columns name the owning application, not the importing one.
            /// </summary>
            public List<ImportedDeployables_Extended> Applications_GetImportedDeployables(int? applicationId) => this.Query<ImportedDeployables_Extended>(
                "SELECT i.Application_Id, d.Deployable_Id, d.Deployable_Name, d.Application_Id AS ImportedFrom_Application_Id, a.Application_Name AS ImportedFrom_Application_Name"
                + " FROM ImportedDeployables i JOIN Deployables d ON d.Deployable_Id = i.Deployable_Id JOIN Applications a ON a.Application_Id = d.Application_Id WHERE i.Application_Id = @applicationId",
                new { applicationId });

            /// <summary>The dependencies of the deployable, or of each of the application's deployables.</summary>
            public List<DeployableDependencies> Applications_GetDeployableDependencies(int? applicationId, int? deployableId) => this.Query<DeployableDependencies>(
                "SELECT x.Deployable_Id, x.DependsOn_Deployable_Id FROM DeployableDependencies x JOIN Deployables d ON d.Deployable_Id = x.Deployable_Id"
                + " WHERE (@deployableId::int IS NULL OR x.Deployable_Id = @deployableId) AND (@applicationId::int IS NULL OR d.Application_Id = @applicationId)",
                new { applicationId, deployableId });

            /// <summary>Replaces the deployable's dependencies with the comma-separated ids, such as "4,9".</summary>
            public void Applications_SetDeployableDependencies(int? deployableId, string dependsOnDeployableIdsCsv) => this.Execute(
                "DELETE FROM DeployableDependencies WHERE Deployable_Id = @deployableId;"
                + " INSERT INTO DeployableDependencies (Deployable_Id, DependsOn_Deployable_Id) SELECT @deployableId, x FROM unnest(@ids) x WHERE x <> @deployableId",
                new { deployableId, ids = ParseIdList(dependsOnDeployableIdsCsv) });

            /// <summary>Renames the deployable, or adds it to the application when no id is given; returns its id.</summary>
            public int Applications_CreateOrUpdateDeployable(int? applicationId, string deployableName, int? deployableId) => deployableId != null
                ? this.Scalar<int>("UPDATE Deployables SET Deployable_Name = @deployableName WHERE Deployable_Id = @deployableId RETURNING Deployable_Id", new { deployableName, deployableId })
                : this.Scalar<int>("INSERT INTO Deployables (Application_Id, Deployable_Name) VALUES (@applicationId, @deployableName) RETURNING Deployable_Id", new { applicationId, deployableName });

            /// <summary>
            /// ON CONFLICT DO NOTHING, with no target, turns any unique-constraint conflict into a
            /// no-op instead of an error, such as a repeated pair if the table keys on it.
            /// </summary>
            public void Applications_AddImportedDeployable(int? deployableId, int? applicationId) => this.Execute(
                "INSERT INTO ImportedDeployables (Application_Id, Deployable_Id) VALUES (@applicationId, @deployableId) ON CONFLICT DO NOTHING", new { deployableId, applicationId });
            /// <summary>
            /// Removes only the import link; the deployable stays with its owning application.
            /// </summary>
            public void Applications_DeleteImportedDeployable(int? deployableId, int? applicationId) => this.Execute(
                "DELETE FROM ImportedDeployables WHERE Application_Id = @applicationId AND Deployable_Id = @deployableId", new { deployableId, applicationId });

            /// <summary>
            /// Deletes the deployable with its imports and dependencies. Change scripts, configuration
            /// files and artifacts are not kept per deployable in this schema, so the flags choose nothing more.
            /// </summary>
            public void Applications_PurgeDeployableData(int deployableId, bool includeChangeScripts, bool includeConfigFiles, bool includeArtifacts, string changeScriptGroupName)
                => this.Execute("DELETE FROM Deployables WHERE Deployable_Id = @deployableId", new { deployableId });

            /// <summary>Copies the application's own raft items (scripts, pipelines...) to the other application; returns how many.</summary>
            public int Applications_CopyRaftItems(int fromApplicationId, int toApplicationId) => this.Execute(
                "INSERT INTO RaftItems (Raft_Id, Application_Id, RaftItemType_Code, RaftItem_Name, Content_Bytes, Modified_Date, ModifiedBy_User_Name)"
                + " SELECT Raft_Id, @toApplicationId, RaftItemType_Code, RaftItem_Name, Content_Bytes, now(), ModifiedBy_User_Name FROM RaftItems WHERE Application_Id = @fromApplicationId",
                new { fromApplicationId, toApplicationId });

            /// <summary>
            /// Turns "3, 7,,abc" into [3, 7]: null becomes an empty string, empty entries are
            /// dropped, each piece is trimmed, and pieces that are not integers are discarded
            /// silently. Duplicates and order are kept as given.
            /// </summary>
            private static int[] ParseIdList(string csv) => (csv ?? string.Empty)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => int.TryParse(s.Trim(), out int id) ? (int?)id : null)
                .Where(i => i != null)
                .Select(i => i.Value)
                .ToArray();
        }
    }
}
