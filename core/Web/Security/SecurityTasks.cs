using Privobex.Security;

namespace Privobex.BuildMaster.Web.Security
{
    /// <summary>
    /// Secured tasks named by what they allow.
    /// </summary>
    public static class SecurityTasks
    {
        /// <summary>Managing everything of the BuildMaster installation (its configuration).</summary>
        public const BuildMasterSecuredTask ManageAll = BuildMasterSecuredTask.Admin_ConfigureBuildMaster;
    }
}
