/*
 * Shows a modal confirmation for deleting one raft item, identified by a query argument, and
 * deletes it on post-back. The warning shows the item id relative to its own application, along
 * with its item type. ValidatePrivileges picks the required delete right from the item type.
 */
using System;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Scripts
{
    [CanonicalUrl("/scripts/delete")]
    [PageTitle("Delete Script")]
    [ModalPage]
    internal sealed class DeleteScriptPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        [RaftItemIdQueryStringArgument]
        public RaftItemId ScriptId { get; set; }

        /// <summary>
        /// The whole item id, including its type, travels in a single query argument, which
        /// ValidatePrivileges later reads.
        /// </summary>
        public static string BuildUrl(RaftItemId scriptId)
        {
            return HttpArgumentProvider.BuildUrl<DeleteScriptPage>(
                Arg(nameof(ScriptId), scriptId)
            );
        }

        protected override void CreateChildControls()
        {
            this.MainContent.Add(
                InfoBox.Warning(
                    new P(new B("Are you sure you want to delete " + ScriptId.ToAppRelativeId(ScriptId.ApplicationId) + "?")),
                    new P($"Deleting a {ScriptId.ItemType} may affect pipelines and other things that reference it. Are you sure you want to delete this {ScriptId.ItemType}?")
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink("Delete Script", 
                        () => 
                        {
                            // Deletion happens only in the post-back handler, so opening the page
                            // changes nothing. The modal closes only after the delete call
                            // returns.
                            RaftItems.DeleteItem(ScriptId);
                            this.CloseModalWindow(true);
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Scripts need Scripts_Delete, and modules and pipelines need Plans_Delete, each
            // rolled up to the item's application. Any other item type throws, so the page cannot
            // be opened for it.
            switch (this.ScriptId.ItemType)
            {
                case RaftItemType.Script:
                    UserContext.Current.ValidatePrivileges(ScopedTask.RolledUp(BuildMasterSecuredTask.Scripts_Delete, this.ScriptId.ApplicationId));
                    return;
                case RaftItemType.Module:
                case RaftItemType.Pipeline:
                    UserContext.Current.ValidatePrivileges(ScopedTask.RolledUp(BuildMasterSecuredTask.Plans_Delete, this.ScriptId.ApplicationId));
                    return;
                default:
                    throw new InvalidOperationException();
            }
        }
    }
}
