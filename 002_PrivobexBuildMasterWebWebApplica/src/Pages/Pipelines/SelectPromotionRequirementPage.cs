/*
 * Shows a modal pick list of every promotion requirement component, sorted by name. Each entry
 * links to the requirement editor for the given pipeline and stage, with the component type as an
 * argument.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 700, MinimumHeight = 400), CanonicalUrl("/pipelines/select-promotion-requirement"), PageTitle("Select Custom Requirement Type")]
    internal sealed class SelectPromotionRequirementPage : PipelineEditorPage, IPrivilegesValidator
    {
        /// <summary>
        /// The stage name travels as the Stage query argument, which fills the Stage property
        /// below.
        /// </summary>
        public static string BuildUrl(RaftItemId pipelineId, string stageName) => HttpArgumentProvider.BuildUrl<SelectPromotionRequirementPage>(Arg(nameof(PipelineId), pipelineId), Arg(nameof(@Stage), stageName));
        [QueryStringArgument]public string Stage { get; set; }

        protected override void CreateChildControls()
        {
            // Each entry shows the component's name and description and links to the editor URL
            // for its component type.
            var reqs = ExtensionsManager.GetComponentsByBaseClass<PromotionRequirement>().OrderBy(c => c.Name).Select(p => new PickListItem(EditPromotionRequirementPage.BuildUrl(this.PipelineId, this.Stage, type: p.ComponentType), p.Name, p.Description));

            this.MainContent.Add
            (
                new PickList(reqs),
                new ActionButtonContainer(new CloseModalButtonLink { InnerText = "Cancel" })
            );
        }

        /// <summary>
        /// The validator is implemented with an empty body, so this page runs no privilege check of
        /// its own; unlike the rename and save pages, it has no SecuredTaskRequired attribute.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges() { }
    }
}
