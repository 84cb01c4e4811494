/*
 * Explains, in a modal, that a value renderer exists for a variable that has no application-scope
 * value. It links to editing the renderer or creating the variable. The renderer row is loaded
 * lazily once and shared by the security check, which reads its application id, and by page
 * building. A missing renderer or an unparsable variable name closes the modal without content.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.ExecutionEngine;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ModalPage(Height = 300)]
    [CanonicalUrl("/variables/renderer-info")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ViewVariables)]
    internal sealed class RendererVariableInfoPage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Lazy, so the lookup runs after RendererId is bound and only once, however many times the
        /// security shim and the page read it.
        /// </summary>
        private readonly Lazy<VariableValueRenderers_Extended> rendererLazy;

        [QueryStringArgument]
        public int RendererId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.rendererLazy.Value.Application_Id;

        public RendererVariableInfoPage()
        {
            this.rendererLazy = new Lazy<VariableValueRenderers_Extended>(() => DB.VariableValueRenderers_GetVariableValueRenderer(this.RendererId));
        }

        public static string BuildUrl(int rendererId) => BuildUrlBase<RendererVariableInfoPage>(Arg(nameof(RendererId), rendererId));

        protected override void CreateChildControls()
        {
            var renderer = this.rendererLazy.Value;
            // Null when the renderer is missing or its variable name does not parse. Otherwise the
            // parsed name's string form is used for the title, the message and the create link.
            var runtimeVarName = RuntimeVariableName.TryParse(renderer?.Variable_Name)?.ToString();

            // Returns before building any controls. Past this point the renderer is non-null,
            // because a null renderer always yields a null name here.
            if (runtimeVarName == null)
            {
                this.CloseModalWindow();
                return;
            }

            this.Title = runtimeVarName + " Variable";

            this.MainContent.Add(
                InfoBox.Info(
                    new P(
                        "A variable value renderer exists for ",
                        "the variable ", runtimeVarName, ", ",
                        "but a variable value does not exist at the application scope. ",
                        "This usually means that a build or release variable is created ",
                        "from a script, build trigger, or other automated method such as the API."
                    )
                ),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(
                            Administration.Variables.EditVariableValueRendererPage.BuildUrl(this.RendererId),
                            "Custom Rendering..."
                        )
                    ),
                    new ButtonLink(
                        Variables.CreateOrEditVariablePage.BuildUrl(runtimeVarName, renderer.Application_Id),
                        "Create Application Variable"
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
