/*
 * Shows a modal confirmation for deleting the value renderer identified by
 * VariableValueRendererId, and deletes it when confirmed. The renderer row is read through one
 * LazyAsync. The privilege check reads it synchronously to find its application, and page
 * construction awaits it to build the title and warning. Users who hold ManageSysSettings globally
 * pass without that lookup; others are checked against the same task for the renderer's
 * application.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Variables
{
    [ModalPage(MinimumHeight = 300)]
    [PageTitle("Delete Variable Value Renderer")]
    [CanonicalUrl("/administration/variables/value-renderers/delete")]
    internal sealed class DeleteVariableValueRendererPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Shared loader for the renderer row, with a synchronous and an asynchronous query, both
        /// keyed by VariableValueRendererId.
        /// </summary>
        private readonly LazyAsync<VariableValueRenderers_Extended> getRenderer;

        public DeleteVariableValueRendererPage()
        {
            // The lambdas read VariableValueRendererId when they run, not when the page is
            // constructed.
            this.getRenderer = new LazyAsync<VariableValueRenderers_Extended>(
                () => DB.VariableValueRenderers_GetVariableValueRenderer(this.VariableValueRendererId),
                () => DB.VariableValueRenderers_GetVariableValueRendererAsync(this.VariableValueRendererId)
            );
        }

        [QueryStringArgument]
        public int VariableValueRendererId { get; set; }

        public static string BuildUrl(int variableValueRendererId)
        {
            return BuildUrl<DeleteVariableValueRendererPage>(Arg("VariableValueRendererId", variableValueRendererId));
        }

        protected override async Task CreateChildControlsAsync()
        {
            var renderer = await this.getRenderer.ValueAsync;
            // An id with no matching renderer leaves the page without a new title, warning or
            // buttons.
            if (renderer == null) 
            {
                return;
            }

            // Replaces the fixed page title with one that names the variable.
            this.Title = $"Delete {renderer.Variable_Name} Value Renderer";

            this.MainContent.Add(
                InfoBox.Warning(new P("Are you sure you want to delete the ", new B(renderer.Variable_Name), " value renderer? This will restore its display on overview pages to the text of the variable's value.")),
                new ActionButtonContainer(
                    new PostBackButtonLink
                    {
                        InnerText = "Delete Value Renderer",
                        Class = "button solid red",
                        ClickAsync = async () =>
                        {
                            // Deletes the renderer by the id from the query string, then closes
                            // the modal.
                            await DB.VariableValueRenderers_DeleteVariableValueRendererAsync(this.VariableValueRendererId);
                            this.CloseModalWindow();
                        }
                    },
                    new CloseModalButtonLink()
                )
            );
        }
        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Global ManageSysSettings grants access without loading the renderer.
            if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.ManageSysSettings))
            {
                return;
            }
            else
            {
                var renderer = this.getRenderer.Value;
                // Otherwise checks the same task scoped to the renderer's application; a missing
                // renderer passes a null application id.
                WebUserContext.ValidatePrivileges(BuildMasterSecuredTask.ManageSysSettings, applicationId: renderer?.Application_Id);
            }
        }
    }
}
