namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>A handler that checks the current user's privileges itself instead of by attributes.</summary>
    public interface IPrivilegesValidator
    {
        /// <exception cref="Privobex.Security.SecuredTaskDeniedException">The user may not use the handler.</exception>
        void ValidatePrivileges();
    }

    /// <summary>A handler whose secured tasks are checked in the scope of its application.</summary>
    public interface ISecuredByApplication
    {
        ApplicationId ApplicationId { get; }
    }

    /// <summary>A handler whose secured tasks are checked in the scope of its application, if any.</summary>
    public interface ISecuredByApplicationShim
    {
        int? ApplicationId { get; }
    }

    /// <summary>A handler whose secured tasks are checked in the scope of its environment, if any.</summary>
    public interface ISecuredByEnvironment
    {
        int? EnvironmentId { get; }
    }
}
