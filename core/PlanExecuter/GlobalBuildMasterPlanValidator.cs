namespace Privobex.BuildMaster.PlanExecuter
{
    /// <summary>
    /// Installs the plan validators that installed extensions contribute; none are installed in this
    /// build and the execution engine stand-in validates plans only by parsing them, so there is
    /// nothing to install.
    /// </summary>
    public static class GlobalBuildMasterPlanValidator
    {
        public static void Initialize()
        {
        }
    }
}
