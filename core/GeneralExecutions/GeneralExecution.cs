namespace Privobex.BuildMaster.GeneralExecutions
{
    /// <summary>
    /// The base of the work a manual execution does, stored with the execution as persisted object XML.
    /// </summary>
    public abstract class GeneralExecution
    {
    }
}
