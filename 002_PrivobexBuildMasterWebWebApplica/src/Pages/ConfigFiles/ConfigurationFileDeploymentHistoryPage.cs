/*
 * Renders a page listing configuration file deployments for one application, filtered by file,
 * server and row limit taken from the query string. CreateChildControls turns those arguments into
 * a limit, builds the results table through GetDeployments, and builds three drop-down lists whose
 * choices feed the same arguments. GetDeployments checks the view permission again for the
 * application, queries the deployments and fills one row per deployment. GetDeployedByControl
 * picks the content of the "Deployed By" cell.
 */
using System;
using System.Linq;
using System.Security;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Web.WebApplication.Pages.Executions;
using Privobex.BuildMaster.Web.WebApplication.Pages.Applications;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [PageTitle("Configuration File Deployment History")]
    [ApplicationCanonicalUrl("/configuration-files/deployment-history")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewConfigurationFileDeploymentHistory)]
    internal sealed class ConfigurationFileDeploymentHistoryPage : ApplicationSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? ConfigurationFileId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string Count { get; set; }

        /// <summary>
        /// Builds a link carrying only the file and server filters, so the row limit starts at its
        /// default when the link is followed.
        /// </summary>
        public static string BuildUrl(int applicationId, int? configurationFileId = null, int? serverId = null)
        {
            return BuildBaseUrl<ConfigurationFileDeploymentHistoryPage>(applicationId, Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(ServerId), serverId));
        }

        protected override void CreateChildControls()
        {
            int AppId = this.ApplicationId;
            int? ConfigFileId = this.ConfigurationFileId;
            int? serverId = this.ServerId;            
            // "all" passes a null limit to the query, a parsed number is used as given, and a
            // parse result of null falls back to 25; for example Count=100 gives 100, and a
            // missing Count gives 25.
            int? count = this.Count == "all" ? null : AH.ParseInt(this.Count) ?? 25;

            var grid = GetDeployments(AppId, configurationFileId: ConfigFileId, serverId: serverId, count: count);

            var Configuration_Files = DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId).ConfigurationFiles_Extended.ToList();
            // Joins the file list to itself on the display name (the file name, or the path when
            // the name is null), ignoring case, so Count is how many files share that display
            // name, the file itself included; two files shown as "web.config" and "Web.config"
            // each get a Count of 2.
            var configFilesGroup = Configuration_Files.GroupJoin(
                Configuration_Files,
                c1 => c1.ConfigurationFile_Name ?? c1.FilePath_Text,
                c2 => c2.ConfigurationFile_Name ?? c2.FilePath_Text,
                (c1, matches) => new
                {
                    Cfg = c1,
                    Count = matches.Count()
                },
                StringComparer.OrdinalIgnoreCase);


            // The value "all" lets the query-string parsing above remove the row limit.
            var countDropDownList = new Select(new[] { 25, 50, 100, 250, 500, 1000 }.Select(n => new Option(n.ToString())), new Option("all", "all"));
            // The "any" option has an empty value, which stands for no server filter.
            var serverDropDownList = new Select(new Option("any", string.Empty), DB.Servers_GetServers(Privobex.Data.YNIndicator.No)
                .Select(s => new Option(s.Server_Name, s.Server_Id.ToString())));
            // Sorts by display name, then deployable name, and appends the deployable name in
            // brackets only when the display name is shared (Count above 1), so duplicate names
            // can be told apart; the option value is the file id.
            var configFileDropDownList = new Select(new Option("any", string.Empty), configFilesGroup
                .OrderBy(c => c.Cfg.ConfigurationFile_Name ?? c.Cfg.FilePath_Text).ThenBy(c => c.Cfg.Deployable_Name)
                .Select(c => new Option(
                    (c.Cfg.ConfigurationFile_Name ?? c.Cfg.FilePath_Text) + (c.Count > 1 ? "(" + c.Cfg.Deployable_Name + ")" : string.Empty),
                    c.Cfg.ConfigurationFile_Id.ToString())));
            

            // The filter keys are the same names as the query-string properties, so keep them in
            // step if either is renamed.
            this.HeadContent.Add(new SimpleFilter(grid) { { "Count", countDropDownList }, { "ConfigurationFileId", configFileDropDownList }, { "ServerId", serverDropDownList } });
            this.MainContent.Add(
                new ApplicationNavigationBanner(this.ApplicationId, this.Title,
                    new BannerSection("Count:", countDropDownList),
                    new BannerSection("File:", configFileDropDownList),
                    new BannerSection("Server:", serverDropDownList)
                    )
                {
                    { "Configuration Files", ConfigurationFileOverviewPage.BuildUrl(this.ApplicationId) }
                },
                new ContentContainer(grid));
        }

        private static Privobex.Web.Controls.StyledTable GetDeployments(int applicationId, int? configurationFileId = null, int? serverId = null, int? count = null)
        {
            // Checks the view permission against this specific application and throws if it fails,
            // apart from the page-level attribute.
            if (!WebUserContext.CanPerformTask(BuildMasterSecuredTask.ViewConfigurationFileDeploymentHistory, null, applicationId, null, null))
                throw new SecurityException();

            var deployments = DB.ConfigurationFiles_GetConfigurationFileDeployments(applicationId, configurationFileId: configurationFileId, serverId: serverId, count: count);

            var grid = new StyledTable(
                new StyledTableHeaderRow("File", "Deployed To", "Deployed By", "Date")) { ID = "tblDeployments" };

            foreach (var deployment in deployments)
            {
                grid.Rows.Add(new StyledTableRow(
                    new StyledTableCell(deployment.ConfigurationFile_Name ?? deployment.FilePath_Text, " v", deployment.Version_Number),
                    new StyledTableCell(deployment.DeployedTo_Path, new LiteralHtml("<br/>"), "on " + deployment.Server_Name + PrivobexLib.Util.ConcatNE(" (", deployment.Environment_Name, ")")),
                    GetDeployedByControl(deployment),
                    WUtil.FormatUtcDateTime(deployment.DeployedOn_Date)));
            }

            // One row means only the header row was added, so the loop added no deployments; a
            // single cell spanning all four columns then shows the empty message.
            if (grid.Rows.Count == 1)
            {
                grid.Rows.Add
                (
                    new StyledTableRow(
                        new StyledTableCell("There are no deployments to display.") { ColumnSpan = 4 }
                    )
                );
            }

            return grid;

        }

        private static ISimpleControl GetDeployedByControl(Data.Tables.ConfigurationFileDeployments_Extended deployment)
        {
            // Deployments tied to an execution link to that execution's details, labelled with the
            // release name and build number and secured by the release build task; other
            // deployments show only the user name.
            if (deployment.Execution_Id != null)
            {
                return new SecuredLink
                {
                    Text = deployment.Release_Name + " Build " + deployment.Build_Number,
                    Tasks = new[] { BuildMasterSecuredTask.ManageReleaseExecutionBuild},
                    ApplicationId = deployment.Application_Id,                    
                    NavigateUrl = ExecutionDetailsPage.BuildUrl(deployment.Execution_Id.Value),
                    
                };
            }
            else
            {
                return new Span(deployment.DeployedBy_User_Name);
            }
        }
    }
}
