/*
 * Builds a modal form that creates a release template and stores it as a raft item. The user
 * chooses a raft, a name, a description and a pipeline. On postback the template is serialized to
 * JSON and written under a RaftItemId made from the chosen raft, this page's application id, the
 * ReleaseTemplates type and the name. The name validator and the create handler build that id in
 * the same way, so the duplicate check looks at the exact slot the write will fill. After the
 * write, the modal closes and points to the new template's overview page.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/create")]
    [SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageReleaseTemplates)]
    [PageTitle("Create Release Template")]
    internal sealed class CreateReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Optional query argument that scopes three things: the raft item id, the pipeline picker
        /// and the permission check done through the shim.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        public static string BuildUrl(ApplicationId applicationId)
        {
            return HttpArgumentProvider.BuildUrl<CreateReleaseTemplatePage>(Arg("ApplicationId", applicationId));
        }

        /// <summary>
        /// Gives the security shim this page's application, so the ManageReleaseTemplates check is
        /// made against that application; this relies on ApplicationId converting implicitly to
        /// int?.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        protected override void CreateChildControls()
        {
            var ddlRafts = new Select((from r in DB.Rafts_GetRafts()
                                       select new Option(r.Raft_Name, r.Raft_Id.ToString())));
            var txtName = new AhTextInput()
            {
                Required = true,
                ServerValidate = val =>
                {
                    // If the selected raft value does not parse as an integer, the default raft's
                    // id is used instead.
                    var raftId = new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id);
                    var itemId = new RaftItemId(raftId, ApplicationId, RaftItemType.ReleaseTemplates, val);
                    // Rejects a name that already exists in this raft and application before the
                    // general naming rules are applied.
                    if (RaftItems.GetItem(itemId).Exists)
                    {
                        return new ValidationResults(false, "This template already exists.");
                    }
                    return CommonNameValidator.ReleaseTemplate(val);
                }
            };
            var txtDescription = new AhTextArea() { Rows = 5 };
            var ddlPipeline = new PipelinePicker(this.ApplicationId, null);

            var btnCreate = new PostBackButtonLink(
                this.Title,
                () =>
                {
                    // Every new template gets RestrictOverridePipeline = true; only the name,
                    // description and pipeline come from the form.
                    var newTemplate = new ReleaseTemplate
                    {
                        Name = txtName.Value,
                        Description = txtDescription.Value,
                        RestrictOverridePipeline = true,
                        Pipeline = ddlPipeline.SelectedValue
                    };

                    // Builds the item id exactly as the name validator does, so the item written
                    // is the one that was checked for duplicates.
                    var raftId = new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id);
                    var itemId = new RaftItemId(raftId, ApplicationId, RaftItemType.ReleaseTemplates, txtName.Value);

                    RaftItems.WriteItem(itemId, newTemplate.ToJson());
                    this.CloseModalWindow(ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, itemId));

                }
            );

            // The raft selector appears only in global scope and only when more than one raft
            // exists. The pipeline field has its own validator because an empty selection must be
            // rejected with a message.
            this.MainContent.Add(
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Pipline:", ddlPipeline, new SimpleServerValidator(() =>  !string.IsNullOrEmpty(ddlPipeline.SelectedValue) ? true : new ValidationResults(false, "Pipeline is required"))),
                new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
            );
        }
    }
}
