/*
 * Shows a modal that confirms and then deletes one release template, identified by a raft item id
 * in the query string. If the item no longer exists, the modal closes at once and nothing is
 * rendered. Otherwise it shows a warning that names the template and a red confirm button. That
 * button's postback deletes the item and closes the modal. Permission is checked against the
 * application stored inside the item id itself.
 */
using System;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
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
    [CanonicalUrl("/release-templates/delete")]
    [SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageReleaseTemplates)]
    [PageTitle("Delete Release Template")]
    internal sealed class DeleteReleaseTemplatePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// ItemType limits the parsed query-string id to release-template raft items.
        /// </summary>
        [RaftItemIdQueryStringArgument(ItemType = RaftItemType.ReleaseTemplates)]
        public RaftItemId ReleaseTemplateId { get; set;}

        public static string BuildUrl(RaftItemId releaseTemplateId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteReleaseTemplatePage>(Arg("ReleaseTemplateId", releaseTemplateId));
        }

        /// <summary>
        /// The application comes from the item id, so there is no separate application argument
        /// that could disagree with it.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ReleaseTemplateId.ApplicationId;

        protected override void CreateChildControls()
        {
            var template = RaftItems.GetItem(this.ReleaseTemplateId);
            // Returning early skips building the warning and buttons for an item that has already
            // been removed.
            if (!template.Exists)
            {
                this.CloseModalWindow();
                return;
            }

            var btnConfirm = new PostBackButtonLink(
                "Delete Release Template",
                () =>
                {
                    RaftItems.DeleteItem(this.ReleaseTemplateId);
                    this.CloseModalWindow(true);
                }
            )
            {
                Class = "button solid red"
            };


            this.MainContent.Add(
                InfoBox.Warning(
                    new P("Are you sure you want to delete the \"", template.Name, "\" release template? This cannot be undone.")
                ),
                new ActionButtonContainer(btnConfirm, new CloseModalButtonLink())
            );
        }
    }
}
