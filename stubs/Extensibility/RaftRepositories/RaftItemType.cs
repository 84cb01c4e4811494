// Replacement for the outside Privobex.Extensibility library (only the members the project calls).
namespace Privobex.Extensibility.RaftRepositories
{
    /// <summary>
    /// The kinds of items a raft holds; the value is the RaftItemType_Code stored in the database.
    /// OtterScript plans are Script items (the execution dispatcher runs Script items), so the names
    /// the pages use for them (OtterScript, Plan, ExecutionPlan, PipelineExtension) share its value.
    /// </summary>
    public enum RaftItemType
    {
        Module = 1,
        Script = 2,
        OtterScript = Script,
        Plan = Script,
        ExecutionPlan = Script,
        PipelineExtension = Script,
        DeploymentPlan = 3,
        Pipeline = 4,
        ReleaseTemplate = 5,
        ReleaseTemplates = ReleaseTemplate,
        TextTemplate = 6,
        SecureResource = 7,
        ScriptAssets = 8,
        PowerShellPlatform = 9
    }
}
