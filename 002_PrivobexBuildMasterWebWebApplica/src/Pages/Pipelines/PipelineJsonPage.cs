/*
 * A JSON editor for one pipeline. Users who may edit see their draft; everyone else sees a
 * read-only copy of the stored pipeline with sensitive variable values masked. If the draft cannot
 * be parsed, the page shows the raw draft text, the error, and a revert button, and offers only
 * Validate. Validate writes the edited text back to the draft file and reloads the page so parsing
 * is tried again. When the draft loads, Review Changes parses the text, saves it as the draft and
 * redirects to the save page. If parsing fails, the message is shown above the editor.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using static Privobex.PrivobexLib;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Pipelines
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageAdvanced)]
    [CanonicalUrl("/pipelines/edit-json")]
    internal sealed class PipelineJsonPage : PipelineEditorPage
    {
        public static string BuildUrl(RaftItemId pipelineId, ApplicationId context) => BuildUrlBase<PipelineJsonPage>(context, Arg("PipelineId", pipelineId));

        protected override void CreateChildControls()
        {
            var loadResult = this.RaftPipelineInfo;
            // Non-editors are sent back to the list when there is no stored version, since the
            // masking below would otherwise work on a null pipeline.
            if (!loadResult.Exists && !this.CanManage)
            {
                base.Context.Response.Redirect(ListPipelinesPage.BuildUrl(this.ApplicationId));
                return;
            }

            // The title comes from the stored pipeline's info, even when an editor is viewing a
            // draft.
            this.Title = $"{this.RaftPipelineInfo.ToAppRelativeId()} Pipeline";
            var pipeline = this.RaftPipelineInfo.Pipeline;
            string pipelineJson;
            Exception loadException = null;

            if (this.CanManage)
            {
                try
                {
                    // Editors get the draft if one exists, and otherwise the stored pipeline.
                    pipeline = this.GetWorkingPipeline();
                    pipelineJson = pipeline.ToJson();
                }
                catch (Exception ex)
                {
                    loadException = ex;
                    // This falls back to the raw file text so the user can repair invalid JSON. If
                    // no draft file exists, file is null and reading its bytes throws, so the
                    // request is redirected permanently to the list.
                    try
                    {
                        var file = DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.PipelineId));

                        pipelineJson = UTF8Encoding.GetString(file.Content_Bytes);
                    }
                    catch
                    {
                        base.Context.Response.RedirectPermanentAndCompleteRequest(ListPipelinesPage.BuildUrl(this.ApplicationId));
                        return;
                    }
                }
            }
            else
            {
                // The keys are copied to an array before assignment, so the collection is not
                // modified while it is being enumerated. Masked entries keep Sensitive set to
                // true, so the JSON still marks them as sensitive.
                foreach (var key in pipeline.Variables.Where(v => v.Value.Sensitive).Select(v => v.Key).ToArray())
                    pipeline.Variables[key] = new VariableValueJsonModel("__HIDDEN__", true);

                // Variables defined on each stage are masked in the same way as pipeline-level
                // ones.
                foreach (var stage in pipeline.Stages)
                {
                    foreach (var key in stage.Variables.Where(v => v.Value.Sensitive).Select(v => v.Key).ToArray())
                        stage.Variables[key] = new VariableValueJsonModel("__HIDDEN__", true);
                }

                pipelineJson = pipeline.ToJson();
            }

            // This stays hidden until a Review Changes attempt fails; that handler then adds the
            // exception message as a paragraph.
            var ctlJsonParsingError = InfoBox.Error(new H2("JSON Parsing Error:"));
            ctlJsonParsingError.Visible = false;
            // The editor is read-only for non-editors, who also get no action buttons below it.
            var txtPipeline = new SimpleCodeEditor
            {
                Mode = "json",
                Text = pipelineJson,
                Height = 475,
                Width = 950,
                ReadOnly = !this.CanManage,
                DarkMode = Privobex.BuildMaster.Users.UserConfig.DarkMode
            };

            var ctlValidate = new PostBackButtonLink
            {
                InnerText = "Validate JSON",
                Click = () =>
                {
                    // The text is saved without parsing, so even invalid JSON is stored.
                    // Redirecting to the same URL reruns the load, which either succeeds and
                    // offers Review Changes or shows the new error.
                    DB.TemporaryFiles_WriteFile(GetWorkingFilePath(this.PipelineId), UTF8Encoding.GetBytes(txtPipeline.Text));
                    base.Context.Response.Redirect(base.Context.Request.RawUrl);
                }
            };
            var ctlReview = new PostBackButtonLink
            {
                InnerText = "Review Changes",
                Click = () =>
                {
                    try
                    {
                        // Parsing before saving means only JSON that CreateFromJson accepts
                        // reaches the draft through this button.
                        var parsed = Pipeline.CreateFromJson(txtPipeline.Text);
                        SaveWorkingPipeline(this.PipelineId, parsed);
                        base.Context.Response.Redirect(SavePipelinePage.BuildUrl(this.PipelineId, this.ApplicationId));
                    }
                    catch (Exception ex)
                    {
                        ctlJsonParsingError.Controls.Add(new P(ex.Message));
                        ctlJsonParsingError.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                PipelineEditorPage.CreatePageBanner(this.ApplicationId, this.Title),
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Visual Editor", PipelineOverviewPage.BuildUrl(this.PipelineId, this.ApplicationId), false),
                        new Tab("JSON Editor", BuildUrl(this.PipelineId, this.ApplicationId), true)
                    ),
                    ctlJsonParsingError,
                    new InfoBox(
                        InfoBoxType.Error,
                        new H2("Error loading working pipeline"),
                        new P(loadException?.Message),
                        new ActionButtonContainer(
                            new ActionButtonLink
                            {
                                InnerText = "Revert working changes",
                                Class = "button solid grey",
                                ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, this.PipelineId.ToString()),
                                RefreshOnClose = true
                            }
                        )
                    )
                    {
                        // This box appears only when loading the draft failed. Revert passes the
                        // pipeline id string to DeleteWorkingFile and refreshes on close, so the
                        // stored pipeline is shown again.
                        Visible = loadException != null
                    },
                    txtPipeline,
                    new ActionButtonContainer(ctlReview) { Visible = this.CanManage && loadException == null },
                    new ActionButtonContainer(ctlValidate) { Visible = this.CanManage && loadException != null }
                )
            );
        }
    }
}
