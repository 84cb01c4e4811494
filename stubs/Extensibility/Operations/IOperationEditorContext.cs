// Replacement for the outside Privobex.Extensibility library: where an operation is being edited
// (the plan editor's page), for editors that offer choices from the application's scope.
namespace Privobex.Extensibility.Operations
{
    public interface IOperationEditorContext
    {
        /// <summary>The application (project) of the plan being edited; null for a global plan.</summary>
        int? ProjectId { get; }
    }
}
