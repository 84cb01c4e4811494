/*
 * Shows a modal form that creates an application group when no id is in the query string, or edits
 * that group when one is. CreateChildControls loads the group list once and uses it for two
 * things: filling the parent drop-down and prefilling the fields in edit mode. The save button
 * makes a single create-or-update database call, clears the web user cache and closes the modal. A
 * database error instead writes its message into an error box that starts hidden and is then made
 * visible.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Applications
{
    [CanonicalUrl("/administration/applications/groups/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ConfigureSystem)]
    [ModalPage(Width = 725, Height = 450)]
    internal sealed class EditGroupPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Optional. When null the page is in create mode, and the title, the button text, the
        /// prefill and the variable summary all switch on this value.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }

        /// <summary>
        /// With no argument this builds the create URL. BuildUrl(5) builds the URL for editing
        /// group 5.
        /// </summary>
        public static string BuildUrl(int? applicationGroupId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditGroupPage>(Arg("ApplicationGroupId", applicationGroupId));
        }

        protected override void CreateChildControls()
        {
            this.Title = ApplicationGroupId == null ? "Create New Application Group" : "Edit Application Group";

            var txtName = new AhTextInput { Required = true };
            var txtDescription = new AhTextArea { Rows = 5 };

            var groupsList = DB.ApplicationGroups_GetApplicationGroups().ToList();
            var ddlParentGroup = new Select();
            // The empty value stands for "no parent" and is what the save step hands to
            // AH.ParseInt when this option is chosen.
            ddlParentGroup.Items.Add(new Option("(no parent)", ""));
            // Only the group being edited is left out, so it cannot be picked as its own parent.
            // In create mode the id is null, the comparison is true for every group, and all
            // groups are listed.
            ddlParentGroup.Items.AddRange(
                groupsList.Where(g => g.ApplicationGroup_Id != this.ApplicationGroupId)
                .Select(g => new Option(g.ApplicationGroup_Name, g.ApplicationGroup_Id.ToString()))
            );

            if (ApplicationGroupId != null)
            {
                // First throws InvalidOperationException if no loaded group has this id.
                var group = groupsList.First(g => g.ApplicationGroup_Id == ApplicationGroupId);
                txtName.Value = group.ApplicationGroup_Name;
                txtDescription.Value = group.ApplicationGroup_Description;
                // The string form matches the option values, which were built with
                // ApplicationGroup_Id.ToString().
                ddlParentGroup.SelectedValue = group.Parent_ApplicationGroup_Id.ToString();
            }

            var btnSave = new PostBackButtonLink { InnerText = string.Format("{0} Group", ApplicationGroupId == null ? "Create" : "Save") };
            var ctlError = new InfoBox(InfoBoxType.Error) { Visible = false };

            btnSave.Click = () =>
            {
                // Failing validators, such as the required name, make the click do nothing.
                if (!this.IsValid)
                    return;

                try
                {
                    // The query-string id is passed as it is, so it is null in create mode.
                    DB.ApplicationGroups_CreateOrUpdateApplicationGroup(ApplicationGroupId, txtName.Value, txtDescription.Value, AH.ParseInt(ddlParentGroup.SelectedValue));
                    // Runs only if the database call returned without throwing; a DbException
                    // skips both the cache clear and the close.
                    WebUserContext.InvalidateCache();
                    this.CloseModalWindow(true);
                }
                catch (System.Data.Common.DbException ex)
                {
                    // Only DbException is caught here; any other exception propagates out of the
                    // click handler.
                    ctlError.Controls.Add(new P("There was an error updating the application group: " + ex.Message));
                    ctlError.Visible = true;
                }
            };

            // The error box comes first so it sits above the fields. The variable summary is
            // hidden in create mode because there is no id yet.
            this.MainContent.Add(
                    ctlError,

                    new SlimFormField("Name:", txtName),
                    new SlimFormField("Description:", txtDescription),
                    new SlimFormField("Parent group:", ddlParentGroup)
                    {
                        HelpText = "Assigning a parent group will display this application group beneath the parent in the navigation menu and will also apply user permissions of any ancestor groups to this group. Permissions assigned directly to this group or closer ancestors will take precedence over privileges assigned to further ancestors."
                    },
                    new VariableSummary(applicationGroupId: ApplicationGroupId)
                    {
                        Visible = ApplicationGroupId != null
                    },
                    new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
