namespace Privobex.BuildMaster.Extensibility.Agents.Local
{
    /// <summary>
    /// The machine BuildMaster runs on.
    /// </summary>
    public sealed class LocalAgent : BuildMasterAgent
    {
    }
}
