/*
 * Shows one database change script read-only and lets users with manage rights edit or delete it.
 * The page loads the script named by ScriptId and, if it belongs to another application than the
 * route's, redirects to its owner's URL. It then builds a details table, a read-only SQL editor
 * and a navigation banner. Deletion goes through the static AJAX method DeleteChangeScript, which
 * rechecks privileges inside a transaction before it redirects to the overview.
 */
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.ChangeScripts
{
    using System;
    using System.Web;
    using Privobex.BuildMaster.Data;
    using Privobex.BuildMaster.Web.WebApplication.Controls;
    using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
    using Privobex.BuildMaster.Web.WebApplication.PageFree;
    using Privobex.BuildMaster.Web.WebApplication.Pages.Releases;
    using Privobex.BuildMaster.Web.Security;
    using Privobex.Security;
    using Privobex.Web.Controls;
    using Privobex.Web.Controls.ButtonLinks;
    using Privobex.Web.Controls.Layout;
    using Privobex.Web.Controls.SimpleHtml;
    using Privobex.Web.HttpArgs;
    using Privobex.Web.Handlers;
    using Privobex.Web.PageFree;
    using Privobex.Web.ClientResources;

    [ApplicationCanonicalUrl("/change-scripts/script"), SecuredTaskRequired(BuildMasterSecuredTask.ChangeScripts_View), ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.ConfigurationAndDatabases)]
    internal sealed class ChangeScriptPage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Bound from the query string; BuildUrl writes it under the same name via nameof, so
        /// binding and URL building stay in step.
        /// </summary>
        [QueryStringArgument]
        public int ScriptId { get; set; }

        /// <summary>
        /// Builds the URL from the application's base path plus ScriptId; the redirect below uses
        /// it to move to the owning application.
        /// </summary>
        public static string BuildUrl(int applicationId, int scriptId)
        {
            return BuildBaseUrl<ChangeScriptPage>(
                applicationId,
                Arg(nameof(ScriptId), scriptId)
            );
        }

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();
            // Adds the AH resource on top of the base page's resources, which the base call keeps.
            this.IncludeClientResource(PrivobexLibWebCR.AH);
        }
        protected override void CreateChildControls()
        {
            var script = DB.DatabaseChangeScripts_GetChangeScript(this.ScriptId);
            // A missing script throws instead of rendering an empty page.
            if (script == null)
                throw new ArgumentException("Invalid script ID.");

            // A script reached through another application's URL is sent to its owner's URL, so
            // the banner and checks use the right application; returning stops the page being
            // built for the wrong one.
            if (script.Application_Id != this.ApplicationId)
            {
                this.Context.Response.Redirect(BuildUrl(script.Application_Id, script.Script_Id));
                return;
            }

            this.Title = script.Application_Name + " Database Change Script - " + script.Script_Name;
            var application = ApplicationCache.GetApplication(script.Application_Id);

            var headingButtons = new ActionButtonContainer(
                new ModalHyperLink { InnerText = "edit", Href = CreateOrUpdateChangeScriptPage.BuildUrl(null, script.Script_Id), RefreshOnClose = true, ModalWidth = 730, ModalHeight = 520}
            )
            {
                // The heading's edit button shows only to users who may manage change scripts in
                // the script's own application.
                Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_Manage, applicationId: script.Application_Id)
            };

            var infoContent = new TitledContainer(
                new TitledContainerHeading("Change Script Details", headingButtons),
                new StyledTable(
                    new StyledTableRow("Release", new A(ReleaseOverviewPage.BuildUrl(script.Application_Id, script.Release_Id), script.Release_Name)),
                    new StyledTableRow("Deployable", script.Deployable_Name ?? "(none)") { Visible = script.Deployable_Id != null || BuildMasterConfig.Legacy.Deployables },
                    new StyledTableRow("Group", script.Group_Name),
                    new StyledTableRow("Status", script.Active_Indicator ? "Active" : "Inactive"),
                    new StyledTableRow("Modified", WUtil.FormatFriendlyUserActionTime(script.ModifiedBy_User_Name, script.ModifiedOn_Date, DateTimeFormat.Friendly))
                )
            );

            var sqlContent = new TitledContainer(
                new TitledContainerHeading(
                    "Script Text",
                    new ModalHyperLink { InnerText = "edit", Href = CreateOrUpdateChangeScriptPage.BuildUrl(null, script.Script_Id), RefreshOnClose = true, ModalWidth = 730, ModalHeight = 520}
                ),
                new Div(
                    new SimpleCodeEditor
                    {
                        Text = $"--AH:ScriptId={script.Script_Guid};{script.Script_Id}\n\n" + script.Script_Text,
                        ReadOnly = true,
                        Mode = "sqlserver",
                        Width = CssUnit.Percentage(100),
                        Height = 400,
                        DarkMode = BuildMaster.Users.UserConfig.DarkMode
                    }
                )
            );

            // Names over 50 characters are cut to 50 plus ..., so a 60-character name shows as 53;
            // a name of exactly 50 stays whole.
            var banner = new ApplicationNavigationBanner(this.ApplicationId, script.Script_Name.Length > 50 ? script.Script_Name.Substring(0, 50) + "..." : script.Script_Name);
            banner.Add(
                "Database Change Scripts", ChangeScriptsOverviewPage.BuildUrl(this.ApplicationId)
            );

            this.MainContent.Add(
                banner,
                new ContentContainer(
                    infoContent,
                    sqlContent,
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            Class = "button solid red",
                            InnerText = "Delete Script",
                            Href = DynamicHttpHandling.GetJavascriptDataUrl((Action<int>)DeleteChangeScript) + "?scriptId=" + script.Script_Id.ToString(),
                            Visible = WebUserContext.CanPerformTask(BuildMasterSecuredTask.ChangeScripts_Manage, applicationId: script.Application_Id),
                            Attributes =
                            {
                                ["onclick"] = "return confirm('Are you sure?\\n\\nThis cannot be undone.');",
                            }
                        }
                    )
                )
            );
        }

        /// <summary>
        /// The privilege check is made explicitly after loading, because the application it is
        /// scoped to comes from the script row.
        /// </summary>
        [AjaxMethod]
        [ForceManualTaskValidation]
        private static void DeleteChangeScript(int scriptId)
        {
            int applicationId;

            using (var context = new DB.Context())
            {
                context.BeginTransaction();
                var script = context.DatabaseChangeScripts_GetChangeScript(scriptId);
                if (script == null)
                    throw new HttpException(400, "Invalid script ID.");

                // If this throws, the delete and commit are skipped.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ChangeScripts_Manage, applicationId: script.Application_Id);

                context.DatabaseChangeScripts_DeleteChangeScript(scriptId);
                context.CommitTransaction();
                // Copied out of the block so the redirect can still build the URL after the
                // context is disposed.
                applicationId = script.Application_Id;
            }

            HttpContext.Current.Response.Redirect(ChangeScriptsOverviewPage.BuildUrl(applicationId));
        }
    }
}
