/*
 * A modal form that creates a text template as a script-asset raft item, either for the
 * application in the query string or as a global template. On postback it writes the entered name
 * and contents into the chosen raft with RaftItems.WriteItem, then closes the modal. The raft
 * selector is shown only for a global template when more than one raft exists.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets
{
    /// <summary>
    /// Creates a text template (a script-asset raft item) of an application, or a global one.
    /// </summary>
    [ModalPage]
    [CanonicalUrl("/text-templates/create")]
    [PageTitle("Create Text Template")]
    [SecuredTaskRequired(BuildMasterSecuredTask.PipelineAssetsModify)]
    internal sealed class CreateTextTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }

        /// <summary>
        /// A global ApplicationId is reported to the security shim as null, so the required task is
        /// checked without an application scope.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId.IsGlobal ? (int?)null : this.ApplicationId.Id;

        public static string BuildUrl(ApplicationId applicationId) => HttpArgumentProvider.BuildUrl<CreateTextTemplatePage>(Arg(nameof(ApplicationId), applicationId));

        protected override void CreateChildControls()
        {
            var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Id.ToString())));
            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = CommonNameValidator.TextTemplate
            };
            var txtContents = new AhTextArea { Rows = 15 };

            var btnCreate = new PostBackButtonLink(
                "Create Text Template",
                () =>
                {
                    // When the selected value does not parse as an int, the default raft's id is
                    // used.
                    var raftId = new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id);
                    // The item id combines the raft, the page's ApplicationId, the script-asset
                    // type and the entered name. Null contents are written as an empty string.
                    RaftItems.WriteItem(new RaftItemId(raftId, this.ApplicationId, RaftItemType.ScriptAssets, txtName.Value), txtContents.Value ?? string.Empty);
                    this.CloseModalWindow(true);
                }
            );

            this.MainContent.Add(
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Template:", txtContents),
                new ActionButtonContainer(btnCreate, new CloseModalButtonLink())
            );
        }
    }
}
