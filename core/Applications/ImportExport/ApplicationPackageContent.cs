/*
 * Copies an application's deployables, raft items and variables into a serializable object and
 * back. Read(application) gathers them from the database and the application's raft. Write stores
 * the object as JSON in the package entry, Read(ZipArchive) parses it again, and WriteTo adds it
 * to an application. Deployables are stored by name and their ids are looked up again on writing,
 * so the content can go into an application whose ids differ.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Applications.ImportExport
{
    /// <summary>
    /// An application as an application package (a universal package made by a backup or a template
    /// export) holds it in package/application.json: its settings, deployables, raft items (scripts,
    /// pipelines, ...) and variables. The package holds no history (releases, builds, executions).
    /// </summary>
    internal sealed class ApplicationPackageContent
    {
        /// <summary>
        /// The one entry that both Read(ZipArchive) and Write use.
        /// </summary>
        public const string EntryName = "package/application.json";

        public string Description { get; set; }
        public string ReleaseNumberScheme { get; set; }
        public string BuildNumberScheme { get; set; }
        public string GroupName { get; set; }
        public string RaftName { get; set; }
        public string Configuration { get; set; }
        public List<DeployableData> Deployables { get; set; } = new List<DeployableData>();
        public List<RaftItemData> RaftItems { get; set; } = new List<RaftItemData>();
        public List<VariableData> Variables { get; set; } = new List<VariableData>();

        /// <summary>What the application holds now.</summary>
        public static ApplicationPackageContent Read(Applications_Extended application)
        {
            var deployables = DB.Applications_GetDeployables(application.Application_Id);
            var dependencies = DB.Applications_GetDeployableDependencies(application.Application_Id, null);
            // Maps a deployable id to its name. Only ids checked against deployables reach it, so
            // First finds a match.
            string nameOf(int id) => deployables.First(d => d.Deployable_Id == id).Deployable_Name;

            // Dependencies on deployables outside this application's list are dropped, since
            // nameOf would find no name for them.
            var content = new ApplicationPackageContent
            {
                Description = application.Application_Description,
                ReleaseNumberScheme = application.ReleaseNumber_Scheme_Name,
                BuildNumberScheme = application.BuildNumber_Scheme_Name,
                GroupName = application.ApplicationGroup_Name,
                RaftName = application.Raft_Name,
                Configuration = application.ApplicationConfiguration_Xml,
                Deployables = deployables.Select(d => new DeployableData
                {
                    Name = d.Deployable_Name,
                    DependsOn = dependencies.Where(x => x.Deployable_Id == d.Deployable_Id && deployables.Any(o => o.Deployable_Id == x.DependsOn_Deployable_Id)).Select(x => nameOf(x.DependsOn_Deployable_Id)).ToList()
                }).ToList()
            };

            using (var raft = Factory.CreateApplicationRaft(application.Application_Id))
            {
                // The raft calls are asynchronous and are waited on here. Each item's full bytes
                // are copied into the content.
                foreach (var item in raft.GetRaftItemsAsync(null).GetAwaiter().GetResult())
                    content.RaftItems.Add(new RaftItemData { Type = item.ItemType, Name = item.ItemName, Content = item.ReadAllBytes() });
            }

            // The application's own variables come first, with a null deployable, then each
            // deployable's variables tagged with its name. This lets WriteTo put each variable
            // back on the right scope.
            var scopes = new[] { (deployable: (string)null, rows: DB.Variables_GetVariablesForScope(applicationId: application.Application_Id)) }
                .Concat(deployables.Select(d => (deployable: d.Deployable_Name, rows: DB.Variables_GetVariablesForScope(deployableId: d.Deployable_Id))));
            foreach (var scope in scopes)
            {
                content.Variables.AddRange(scope.rows.Select(v => new VariableData
                {
                    Name = v.Variable_Name,
                    ValueType = v.ValueType_Code,
                    Value = v.Variable_Value,
                    Sensitive = v.Sensitive_Indicator,
                    EvaluateVariables = v.EvaluateVariables_Indicator,
                    Deployable = scope.deployable
                }));
            }

            return content;
        }

        /// <summary>Adds the package's deployables, raft items and variables to the application (same names are replaced).</summary>
        public void WriteTo(int applicationId)
        {
            // Names compare without regard to case, so a package deployable "Web" reuses an
            // existing "web" rather than creating another.
            var deployableIds = DB.Applications_GetDeployables(applicationId).ToDictionary(d => d.Deployable_Name, d => d.Deployable_Id, System.StringComparer.OrdinalIgnoreCase);
            foreach (var d in this.Deployables.Where(d => !deployableIds.ContainsKey(d.Name)))
                deployableIds[d.Name] = DB.Applications_CreateOrUpdateDeployable(applicationId, d.Name, null);
            // Dependencies are set only after every package deployable exists, so a deployable can
            // depend on one listed after it. Names that are in neither the package nor the
            // application are left out. For example, if A depends on B and X and only A and B are
            // known, A's list is just B's id.
            foreach (var d in this.Deployables.Where(d => d.DependsOn?.Count > 0))
                DB.Applications_SetDeployableDependencies(deployableIds[d.Name], string.Join(",", d.DependsOn.Where(deployableIds.ContainsKey).Select(n => deployableIds[n])));

            // Clears the applications read in this web request, so later lookups see the new
            // deployables.
            ApplicationCache.Invalidate();
            using (var raft = Factory.CreateApplicationRaft(applicationId))
            {
                foreach (var item in this.RaftItems)
                    raft.WriteRaftItemAsync(item.Type, item.Name, item.Content).GetAwaiter().GetResult();
                // All items are written first and then committed together once.
                raft.CommitAsync(null).GetAwaiter().GetResult();
            }

            foreach (var v in this.Variables)
            {
                // A deployable variable must name a deployable in the package or the application,
                // or the lookup throws KeyNotFoundException. It gets that deployable's id and a
                // null application id, while an application variable gets the application id.
                int? deployableId = v.Deployable == null ? (int?)null : deployableIds[v.Deployable];
                DB.Variables_CreateOrUpdateVariable(v.Name, v.ValueType, v.Value, null, null, null, null, deployableId == null ? applicationId : (int?)null, deployableId, v.Sensitive, v.EvaluateVariables);
            }
        }

        public static ApplicationPackageContent Read(ZipArchive package)
        {
            // A zip without this entry is rejected as not an application package.
            var entry = package.GetEntry(EntryName) ?? throw new InvalidDataException($"The package is no application package: it has no {EntryName}.");
            using (var reader = new StreamReader(entry.Open()))
                return JsonConvert.DeserializeObject<ApplicationPackageContent>(reader.ReadToEnd());
        }
        public void Write(ZipArchive package)
        {
            // Disposing the writer flushes the JSON into the entry. Json.NET writes the byte
            // arrays as base64 strings.
            using (var writer = new StreamWriter(package.CreateEntry(EntryName).Open()))
                writer.Write(JsonConvert.SerializeObject(this));
        }

        public sealed class DeployableData
        {
            public string Name { get; set; }
            public List<string> DependsOn { get; set; }
        }
        public sealed class RaftItemData
        {
            public RaftItemType Type { get; set; }
            public string Name { get; set; }
            public byte[] Content { get; set; }
        }
        public sealed class VariableData
        {
            public string Name { get; set; }
            public string ValueType { get; set; }
            public byte[] Value { get; set; }
            public bool Sensitive { get; set; }
            public bool EvaluateVariables { get; set; }
            /// <summary>The deployable the variable belongs to; null for the application's own.</summary>
            public string Deployable { get; set; }
        }
    }
}
