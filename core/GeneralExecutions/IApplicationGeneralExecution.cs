namespace Privobex.BuildMaster.GeneralExecutions
{
    /// <summary>
    /// A manual execution's work that is done for one application (null for none).
    /// </summary>
    public interface IApplicationGeneralExecution
    {
        int? ApplicationId { get; }
    }
}
