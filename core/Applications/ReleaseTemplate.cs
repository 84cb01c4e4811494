/*
 * Models a release template kept as JSON in a raft. It serializes itself with Newtonsoft.Json,
 * filters its variables by usage flag for releases, builds and each deploy stage, and checks
 * itself for errors and warnings. Loading goes from either LoadFromRaft overload through
 * LoadFromRaftItem to CreateFromJson. A missing item or bad JSON comes back as an error in
 * ReleaseTemplateLoadResults instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>
    /// A release template: the pipeline a new release uses (and whether it may be changed), its
    /// deployables, and the variables prompted for when releases and builds are made and deployed.
    /// Stored as JSON in a raft.
    /// </summary>
    public sealed class ReleaseTemplate
    {
        /// <summary>
        /// Ignore leaves out null properties when writing and skips explicit nulls when reading, so
        /// a null list in the JSON keeps the empty default. Replace makes lists read from the JSON
        /// replace the initialized ones instead of being added to them.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>The pipeline, as its name relative to the template's application.</summary>
        public string Pipeline { get; set; }
        /// <summary>Releases must use <see cref="Pipeline"/>.</summary>
        public bool RestrictOverridePipeline { get; set; }
        /// <summary>Releases may have only the template's variables.</summary>
        public bool RestrictVariables { get; set; }
        public DefaultDeployableOption DefaultDeployableOption { get; set; }
        public List<ReleaseDeployableTemplate> Deployables { get; set; } = new List<ReleaseDeployableTemplate>();
        public List<TemplateVariable> TemplateVariables { get; set; } = new List<TemplateVariable>();

        public string ToJson() => JsonConvert.SerializeObject(this, Formatting.Indented, settings);
        /// <summary>The template <paramref name="json"/> describes; throws when it is not a template's JSON.</summary>
        public static ReleaseTemplate CreateFromJson(string json) => JsonConvert.DeserializeObject<ReleaseTemplate>(json, settings) ?? throw new JsonException("The release template's JSON is empty.");

        /// <summary>
        /// Usage is a flags value, so a variable with Usage 3 (Release and Build) is returned by
        /// both this method and GetBuildVariables.
        /// </summary>
        public IEnumerable<TemplateVariable> GetReleaseVariables() => this.TemplateVariables.Where(v => v.Usage.HasFlag(TemplateVariableUsage.Release));
        public IEnumerable<TemplateVariable> GetBuildVariables() => this.TemplateVariables.Where(v => v.Usage.HasFlag(TemplateVariableUsage.Build));
        /// <summary>The variables prompted for when deploying to <paramref name="stageName"/>.</summary>
        public IEnumerable<TemplateVariable> GetDeployVariables(string stageName)
        {
            // A deploy variable with no stage names applies to every stage. Otherwise stage names
            // match ignoring case, and a null stageName matches only an empty entry.
            return this.TemplateVariables.Where(
                v => v.Usage.HasFlag(TemplateVariableUsage.Deploy)
                    && (v.PipelineStageNames == null || v.PipelineStageNames.Count == 0 || v.PipelineStageNames.Contains(stageName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
            );
        }

        /// <summary>The template's errors (it can't be used) and warnings (it will likely misbehave).</summary>
        public ReleaseTemplateValidationResult ValidateTemplate()
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (string.IsNullOrWhiteSpace(this.Pipeline))
                errors.Add("The template has no pipeline.");

            foreach (var v in this.TemplateVariables)
            {
                // A nameless variable gets one error and skips the other checks; it is also left
                // out of the duplicate check below.
                if (string.IsNullOrWhiteSpace(v.Name))
                {
                    errors.Add("A variable has no name.");
                    continue;
                }
                if (v.Type == null)
                    errors.Add($"Variable \"{v.Name}\" has no type.");
                else if (v.Type == VariableTemplateType.List && (v.ListValues == null || v.ListValues.Length == 0))
                    warnings.Add($"List variable \"{v.Name}\" has no values.");
                // A variable with no usage flags is returned by none of the Get...Variables
                // methods, hence the warning.
                if (v.Usage == TemplateVariableUsage.None)
                    warnings.Add($"Variable \"{v.Name}\" is never prompted for.");
            }

            // Names are grouped ignoring case, giving one error per name however often it repeats:
            // Env, env and ENV give a single error naming Env, the first spelling.
            foreach (var group in this.TemplateVariables.Where(v => !string.IsNullOrWhiteSpace(v.Name)).GroupBy(v => v.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
                errors.Add($"There is more than one variable named \"{group.Key}\".");

            if (this.DefaultDeployableOption == DefaultDeployableOption.Specific && this.Deployables.Count == 0)
                warnings.Add("Specific deployables are chosen, but none are listed.");

            return new ReleaseTemplateValidationResult(errors, warnings);
        }

        public static ReleaseTemplateLoadResults LoadFromRaft(RaftItemId templateId)
        {
            // LoadFromRaftItem runs inside the using, so the item's content is read before the
            // source is disposed.
            using (var source = new RaftItemSource())
                return LoadFromRaftItem(source.GetItem(templateId));
        }
        /// <summary>The template that <paramref name="name"/> names from the application (its own or, failing that, the global one).</summary>
        public static ReleaseTemplateLoadResults LoadFromRaft(ApplicationId applicationId, string name)
        {
            using (var source = new RaftItemSource())
            {
                var item = source.GetItemAsync(RaftItemType.ReleaseTemplate, applicationId, name, null).GetAwaiter().GetResult();
                // A null id means no template was resolved; the source's own error is passed on
                // when it has one.
                if (item.RaftItemId == null)
                    return new ReleaseTemplateLoadResults(null, null, item.Error ?? "No release template is specified.");
                return LoadFromRaftItem(item);
            }
        }
        public static ReleaseTemplateLoadResults LoadFromRaftItem(RaftItemLoadResults item)
        {
            // A missing item keeps its id in the result so that callers can still name it.
            if (!item.Exists)
                return new ReleaseTemplateLoadResults(item.RaftItemId, null, item.Error ?? "The release template was not found.");

            // Only JsonException becomes an error result, including the one CreateFromJson throws
            // for a null document; any other failure propagates to the caller.
            try
            {
                using (var reader = new StreamReader(item.Item.OpenRead()))
                {
                    var template = CreateFromJson(reader.ReadToEnd());
                    // A template whose JSON has no name takes the raft item's name.
                    if (string.IsNullOrEmpty(template.Name))
                        template.Name = item.RaftItemId?.ItemName;
                    return new ReleaseTemplateLoadResults(item.RaftItemId, template, null, item.Item);
                }
            }
            catch (JsonException ex)
            {
                // The item is passed on, so the result's Exists stays true while Valid is false.
                return new ReleaseTemplateLoadResults(item.RaftItemId, null, $"Release template {item.RaftItemId?.ToAppRelativeId()} is not valid: {ex.Message}", item.Item);
            }
        }
    }
}
