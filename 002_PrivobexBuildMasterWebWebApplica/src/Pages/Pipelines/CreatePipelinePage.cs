/*
 * Collects a name, description, color and (for global applications) a raft for a new pipeline,
 * then stores it through the editor's working-pipeline save and moves the modal to the pipeline's
 * overview. The name box's server validation runs the common pipeline name rules, then builds a
 * raft item id from the name and rejects it if the pipeline cache already has that id. The click
 * handler builds the id again from the chosen raft, the page's ApplicationId and the entered name.
 * ApplicationId also feeds the security shim, so permission checks are tied to the owning
 * application.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Select = Privobex.Web.Controls.SimpleHtml.Select;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [ModalPage(MinimumWidth = 600, MinimumHeight = 400)]
    [CanonicalUrl("/pipelines/create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePipelines)]
    [PageTitle("Create Pipeline")]
    internal sealed class CreatePipelinePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// applicationId decides which application owns the new pipeline; navAppId is carried as
        /// AppIdInContext and used only for the overview URL after creation.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, ApplicationId navAppId)
        {
            return HttpArgumentProvider.BuildUrl<CreatePipelinePage>(
                Arg(nameof(ApplicationId), applicationId),
                Arg(nameof(AppIdInContext), navAppId)
            );
        }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId AppIdInContext { get; set; }

        /// <summary>
        /// Exposes the owning application to the application-scoped security check through the
        /// nullable int form the shim interface needs.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        protected override void CreateChildControls()
        {
            // Lists every raft by name, with the raft id as a string for the option value, so the
            // click handler can parse it back into a RaftId.
            var ddlRafts = new Select(from r in DB.Rafts_GetRafts()
                                      select new Privobex.Web.Controls.SimpleHtml.Option(r.Raft_Name, r.Raft_Id.ToString()));

            var txtName = new AhTextInput
            {
                Required = true,
                ServerValidate = val =>
                {
                    var appValidation = CommonNameValidator.Pipeline(val);
                    if (!appValidation.IsValid)
                        return appValidation;

                    // The "global::" prefix only changes the value used for parsing and the
                    // existence check; the pipeline saved on click uses the unprefixed
                    // txtName.Value.
                    if (this.ApplicationId.IsGlobal)
                        val = "global::" + val;

                    // A null result means the name cannot form a pipeline id, so it is rejected
                    // before the cache lookup.
                    var id = RaftItemId.TryParse(RaftItemType.Pipeline, this.ApplicationId, val);
                    if (id == null)
                        return new ValidationResults(false, "invalid pipeline name");

                    var info = PipelineCache.GetPipeline(id);
                    if (info.Exists)
                        return new ValidationResults(false, val + " already exists");

                    return true;
                }
            };
            var txtColor = new ColorPicker();
            var txtDescription = new AhTextArea { Rows = 5 };

            var btnCreatePipeline = new PostBackButtonLink
            {
                InnerText = "Create Pipeline",
                Click = () =>
                {
                    var pipeline = new Pipeline
                    {
                        Name = txtName.Value,
                        Color = txtColor.Color,
                        Description = txtDescription.Value
                    };

                    // If the parse of the selected value gives null, the default raft's id is
                    // used. For example "3" becomes RaftId(3).
                    var pipelineId = new RaftItemId(
                        new RaftId(AH.ParseInt(ddlRafts.SelectedValue) ?? RaftId.DefaultRaftId.Id),
                        this.ApplicationId,
                        RaftItemType.Pipeline,
                        pipeline.Name
                    );

                    PipelineEditorPage.SaveWorkingPipeline(pipelineId, pipeline);

                    this.CloseModalWindow(PipelineOverviewPage.BuildUrl(pipelineId, this.AppIdInContext));
                }
            };

            // The raft field shows only when there is more than one raft and the application is
            // global; when hidden, the click handler still reads ddlRafts.SelectedValue.
            MainContent.Add(
                new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 && this.ApplicationId.IsGlobal },
                new SlimFormField("Name:", txtName),
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Color:", txtColor),
                new ActionButtonContainer(btnCreatePipeline, new CloseModalButtonLink())
            );
        }
    }
}
