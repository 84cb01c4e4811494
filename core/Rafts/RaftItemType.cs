namespace Privobex.BuildMaster.Rafts
{
    /// <summary>
    /// The kinds of items a raft holds; the value is the RaftItemType_Code stored in the database.
    /// </summary>
    public enum RaftItemType
    {
        Module = 1,
        Script = 2,
        DeploymentPlan = 3,
        Pipeline = 4,
        ReleaseTemplate = 5,
        TextTemplate = 6,
        SecureResource = 7,
        ScriptAssets = 8
    }
}
