namespace Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout
{
    /// <summary>The top-level sections of an application's navigation; a page names its section with ApplicationNavigationCategoryAttribute.</summary>
    internal enum PrimaryApplicationNavigationCategory
    {
        Overview,
        Builds,
        DeploymentPlans,
        ConfigurationAndDatabases,
        Settings
    }
}
