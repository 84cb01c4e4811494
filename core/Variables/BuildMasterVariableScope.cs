namespace Privobex.BuildMaster.Variables
{
    /// <summary>Where a variable is defined.</summary>
    public enum BuildMasterVariableScope
    {
        /// <summary>Not stored: a default value.</summary>
        Default,
        /// <summary>A value given by a plan's template (such as a custom value renderer's input), not stored.</summary>
        PlanEmbeddedTemplate,
        /// <summary>Stored with no scope (a system variable).</summary>
        Global,
        ApplicationGroup,
        Application,
        Deployable,
        Environment,
        ServerRole,
        Server,
        /// <summary>A variable of the deployment's pipeline, stored in the pipeline.</summary>
        Pipeline,
        /// <summary>A variable of the deployment's pipeline stage, stored in the pipeline.</summary>
        PipelineStage,
        Release,
        Build
    }
}
