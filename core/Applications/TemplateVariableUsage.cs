using System;

namespace Privobex.BuildMaster.Applications
{
    /// <summary>When a template variable is prompted for.</summary>
    [Flags]
    public enum TemplateVariableUsage
    {
        None = 0,
        Release = 1,
        Build = 2,
        /// <summary>When a build is deployed to a pipeline stage (all stages, or those in PipelineStageNames).</summary>
        Deploy = 4,
        Pipeline = Deploy
    }
}
