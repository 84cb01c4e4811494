// Replacement for the outside Privobex.Extensibility library: where a template variable is prompted
// for (the application, and the release, build and stage when there are) and the values already set.
using System;
using System.Collections.Generic;

namespace Privobex.Extensibility.VariableTemplates
{
    public sealed class VariableTemplateContext
    {
        public VariableTemplateContext(int projectId, int? releaseId = null, int? buildId = null, string pipelineStageName = null, IDictionary<string, string> variables = null)
        {
            this.ProjectId = projectId;
            this.ReleaseId = releaseId;
            this.BuildId = buildId;
            this.PipelineStageName = pipelineStageName;
            this.Variables = new Dictionary<string, string>(variables ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }
        public VariableTemplateContext(int projectId, int? releaseId, IDictionary<string, string> variables)
            : this(projectId, releaseId, null, null, variables)
        {
        }

        /// <summary>The application.</summary>
        public int ProjectId { get; }
        public int? ReleaseId { get; }
        public int? BuildId { get; }
        public string PipelineStageName { get; }
        /// <summary>The variables' current values by name (any case).</summary>
        public IReadOnlyDictionary<string, string> Variables { get; }
    }
}
