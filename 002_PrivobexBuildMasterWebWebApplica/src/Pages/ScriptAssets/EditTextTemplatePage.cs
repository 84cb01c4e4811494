/*
 * Edits an existing script-asset raft item named by the TemplateId query argument, showing its
 * text in a full-width text area. Save writes the text back under the same item id and closes the
 * modal window. When the item does not exist, the page shows the lookup's error instead of the
 * form.
 */
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ScriptAssets
{
    /// <summary>
    /// Edits the text of a text template (a script-asset raft item); saving writes a new version.
    /// </summary>
    [CanonicalUrl("/text-templates/edit")]
    [PageTitle("Edit Text Template")]
    [SecuredTaskRequired(BuildMasterSecuredTask.PipelineAssetsModify)]
    internal sealed class EditTextTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.ScriptAssets)]
        public RaftItemId TemplateId { get; set; }

        /// <summary>
        /// A global template reports a null application id to the security shim; otherwise the shim
        /// gets the template's application id.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.TemplateId.ApplicationId.IsGlobal ? (int?)null : this.TemplateId.ApplicationId.Id;

        public static string BuildUrl(RaftItemId templateId) => HttpArgumentProvider.BuildUrl<EditTextTemplatePage>(Arg(nameof(TemplateId), templateId));

        protected override void CreateChildControls()
        {
            var item = RaftItems.GetItem(this.TemplateId);
            // The title is set before the existence check, so the error view still names the
            // template.
            this.Title = "Edit " + this.TemplateId.ToAppRelativeId() + " Text Template";

            if (!item.Exists)
            {
                this.MainContent.Add(InfoBox.Error(item.Error));
                return;
            }

            var txtContents = new AhTextArea { Rows = 25, Value = item.Item.ReadAllText() };
            txtContents.Attributes["style"] = "width:100%";

            this.MainContent.Add(
                new SlimFormField("Template:", txtContents),
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // The write goes to TemplateId itself, so this page cannot change the
                        // item's raft, application or name. Null text is saved as an empty string.
                        RaftItems.WriteItem(this.TemplateId, txtContents.Value ?? string.Empty);
                        this.CloseModalWindow(true);
                    })
                )
            );
        }
    }
}
