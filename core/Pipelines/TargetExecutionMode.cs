namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>Whether a stage's targets are deployed at the same time or one after another.</summary>
    public enum TargetExecutionMode
    {
        Parallel,
        Sequential,
        Serial = Sequential
    }
}
