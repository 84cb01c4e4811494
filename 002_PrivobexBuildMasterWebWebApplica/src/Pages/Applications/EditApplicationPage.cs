/*
 * Renders an edit form for an application's name, Markdown description and group, prefilled from
 * the cached application record. A save button writes the three values back through the database
 * layer, but only when page validation passes. The name field is checked on the server so that two
 * applications cannot share a name that differs only in letter case. Below the form the page shows
 * the application's variable summary.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.CoreLayout;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    [ApplicationNavigationCategory(PrimaryApplicationNavigationCategory.Settings)]
    [CanonicalUrl("/settings")]
    [PageTitle("Basic Application Settings")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationSettings)]
    internal sealed class EditApplicationPage : BuildMasterSimplePage, IApplicationHandler
    {
        #region Members
        /// <summary>
        /// Identifies the application being edited; it selects the cached record, is passed to the
        /// save call and is handed to the banner, tabs and variable summary.
        /// </summary>
        public ApplicationId ApplicationId { get; set; }
        #endregion
        #region Methods

        /// <summary>
        /// Builds this page's URL through the shared base helper, keyed by the numeric application
        /// id.
        /// </summary>
        public static string BuildUrl(int applicationId) => BuildUrlBase<EditApplicationPage>(applicationId);

        protected override void CreateChildControls()
        {
            // This record supplies the initial field values and is also captured by the name
            // validator, which compares against the name as it was loaded.
            Data.Tables.Applications_Extended application = ApplicationCache.GetApplication(this.ApplicationId);
            Privobex.Web.Controls.AhTextInput txtApplicationName = new Privobex.Web.Controls.AhTextInput()
            {
                Required = true,
                Value = application.Application_Name
            };
            // Accepts the entered name if it matches the current name ignoring case, so renaming
            // "Web" to "web" passes; otherwise it fails when any application from
            // GetApplications(true) already has that name ignoring case.
            txtApplicationName.ServerValidate = val => new ValidationResults(string.Equals(val, application.Application_Name, StringComparison.OrdinalIgnoreCase) || !ApplicationCache.GetApplications(true).Where(app => app.Application_Name.Equals(val, StringComparison.OrdinalIgnoreCase)).Any());
            MarkdownTextInput txtApplicationDescription = new MarkdownTextInput()
            {
                Text = application.Application_Description
            };
            ApplicationGroupPicker ddlApplicationGroup = new ApplicationGroupPicker()
            {
                Value = application.ApplicationGroup_Name
            };
            PostBackButtonLink postBackButtonLink = new PostBackButtonLink()
            {
                InnerText = "Save Basic Settings"
            };
            postBackButtonLink.Click = (() =>
            {
                // Any failed validator, such as a duplicate name, ends the click here and nothing
                // is written.
                if (!this.IsValid)
                    return;
                DB.Applications_EditApplication((int?)this.ApplicationId, txtApplicationName.Value, txtApplicationDescription.Text, ddlApplicationGroup.GetOrCreateApplicationGroup(null), null, null, null, null);
                // Clears the cached web user context after the edit, so later requests do not read
                // data cached before it.
                Privobex.BuildMaster.Web.Security.WebUserContext.InvalidateCache();
            });
            // Layout order: banner, tabs with the name-and-variables tab selected, the form, a
            // clearing div below the floated form, the save button, then the variable summary.
            this.MainContent.Add(new ApplicationNavigationBanner(this.ApplicationId, Title), new ContentContainer(new ApplicationSettingsTabs(ApplicationSettingsTabs.SelectedTab.NameAndVariables, this.ApplicationId), new TitledContainer("Basic Settings", new SlimFormField("Application name:", txtApplicationName), new SlimFormField("Application description:", txtApplicationDescription)
            {
                HelpText = "Application description is rendered using Markdown."
            }, new SlimFormField("Group membership:", ddlApplicationGroup))
            {
                Style = "width: 100%; float: left; margin-right: 20px;"
            }, new  Div(" "){
                Style = "clear: both; "
            }, new ActionButtonContainer(postBackButtonLink), new  Div(new VariableSummary(Application_Id: this.ApplicationId))
            {
                Style = "width: 100%; float: left; margin-bottom: 50px;"
            }));
        }
        #endregion
    }
}
