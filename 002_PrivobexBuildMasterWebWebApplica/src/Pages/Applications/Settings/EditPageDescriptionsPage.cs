/*
 * Lets a user edit the markdown descriptions held in an application's configuration for its build,
 * deploy, release, scripts, configuration and database pages. The configuration is parsed from the
 * cached application row, and a default one is used when parsing yields nothing. Saving copies
 * each input's text back into that configuration and serializes it to XML. It then writes the
 * result through the application edit call, clears the application cache and closes the modal.
 */
using System;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [CanonicalUrl("/settings/descriptions")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplication)]
    [PageTitle("Edit Page Descriptions")]
    [ModalPage(Height = 480)]
    internal sealed class EditPageDescriptionsPage : BuildMasterSimplePage, IApplicationHandler 
    {
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId) => BuildUrlBase<EditPageDescriptionsPage>(applicationId);

        protected override void CreateChildControls()
        {
            var application = ApplicationCache.GetApplication(this.ApplicationId);
            // When TryCreate returns null, a fresh configuration is used instead, so the save
            // still has an object to fill and serialize for an application that had none stored.
            var config = ApplicationConfiguration.TryCreate(application) ?? new ApplicationConfiguration();

            // Each input starts with the stored text, so a save without edits writes the same
            // values back.
            var txtBuildPagesText = new MarkdownTextInput
            {
                Text = config.BuildPagesText
            };

            var txtDeployPagesText = new MarkdownTextInput
            {
                Text = config.DeployPagesText
            };
            
            var txtReleasePagesText = new MarkdownTextInput
            {
                Text = config.ReleasePagesText
            };
            
            var txtScriptsPagesText = new MarkdownTextInput
            {
                Text = config.ScriptsPagesText
            };

            var txtConfigurationPagesText = new MarkdownTextInput
            {
                Text = config.ConfigurationPagesText
            };

            var txtDatabasePagesText = new MarkdownTextInput
            {
                Text = config.DatabasePagesText
            };

            var b = new PostBackButtonLink
            {
                InnerText = "Save Descriptions",
                ClickAsync = async () =>
                {
                    config.BuildPagesText = txtBuildPagesText.Text;
                    config.DeployPagesText = txtDeployPagesText.Text;
                    config.ReleasePagesText = txtReleasePagesText.Text;
                    config.ScriptsPagesText = txtScriptsPagesText.Text;
                    config.ConfigurationPagesText = txtConfigurationPagesText.Text;
                    config.DatabasePagesText = txtDatabasePagesText.Text;

                    // The context is disposed once the awaited edit finishes, before the cache is
                    // touched.
                    using (var db = new DB.Context())
                    {
                        // Name, description, group and build number scheme are re-sent from the
                        // cached application row. The configuration is sent as persisted-object
                        // XML built from the updated config object.
                        await db.Applications_EditApplicationAsync(
                            (int?)this.ApplicationId,
                            application.Application_Name,
                            application.Application_Description,
                            application.ApplicationGroup_Id,
                            null,
                            application.BuildNumber_Scheme_Name,
                            Persistence.SerializeToPersistedObjectXml(config),
                            null
                        );
                    }

                    // Invalidated only after the write completes, so later cache reads load the
                    // new configuration rather than the stale application row.
                    ApplicationCache.Invalidate();
                    this.CloseModalWindow();
                }
            };

            this.MainContent.Add(
                InfoBox.Info("This description will be displayed on the build pages, below the navigation bar; it is primarily intended for tutorial/training purposes."),
                txtBuildPagesText,
                new ActionButtonContainer(
                    b,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
