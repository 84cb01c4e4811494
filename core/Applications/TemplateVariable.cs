using System.Collections.Generic;
using Newtonsoft.Json;
using Privobex.Extensibility.VariableTemplates;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>A variable a release template prompts for, and how.</summary>
    public sealed class TemplateVariable
    {
        public string Name { get; set; }
        public string Description { get; set; }
        [JsonConverter(typeof(VariableTemplateTypeJsonConverter))]
        public VariableTemplateType Type { get; set; } = VariableTemplateType.Text;
        public TemplateVariableUsage Usage { get; set; }
        /// <summary>The stages a deploy-time variable is prompted in; null or empty: every stage.</summary>
        public IList<string> PipelineStageNames { get; set; }
        public string InitialValue { get; set; }
        public bool Required { get; set; }
        public bool Sensitive { get; set; }
        /// <summary>OtterScript that renders the value for display ($Value is the value).</summary>
        public string CustomRenderer { get; set; }
        public string[] ListValues { get; set; }
        public bool ListRestrict { get; set; }
        public bool ListMultiple { get; set; }
    }
}
