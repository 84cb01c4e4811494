/*
 * Shows a release template as editable JSON and handles saving it, reviewing it or discarding the
 * edits. The editor starts with the working template serialized as indented JSON. If validating or
 * serializing it throws, the editor instead gets the raw text of the stored temporary file whose
 * name matches the template's working path. Save parses and validates the editor text. Only a
 * result with no errors and no warnings is written to the raft, which also deletes the working
 * copy and redirects to the template list. Any other result is kept as working JSON instead.
 * Review Changes stores the text and moves to the save page, and Undo Changes deletes the working
 * file and refreshes.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Diagnostics;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.WebApplication.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Diagnostics;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [CanonicalUrl("/release-templates/edit-json")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageReleaseTemplate)]
    [AllowGlobalAccess]
    internal sealed class EditReleaseTemplateJsonPage : ReleaseTemplateEditorPageBase
    {
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateJsonPage>(applicationId, Arg(nameof(TemplateId), templateId));
        }

        protected override void CreateChildControls()
        {
            this.Title = "Edit Release Template";

            var validationResults = new ReleaseTemplateValidationResult(Enumerable.Empty<string>(), Enumerable.Empty<string>());

            string jsonTemplateString;

            try
            {
                // Validation runs before serialization. If either throws, the exception message
                // becomes the only error shown.
                validationResults = this.WorkingTemplate.ValidateTemplate();
                jsonTemplateString = JsonConvert.SerializeObject(WorkingTemplate, Formatting.Indented);
            }
            catch (Exception ex)
            {
                validationResults = new ReleaseTemplateValidationResult(new[] { ex.Message }, Enumerable.Empty<string>());
                // Fallback when the template cannot be serialized: the matching temporary file is
                // decoded as UTF-8. With no match, an empty byte array gives an empty editor.
                jsonTemplateString = PrivobexLib.UTF8Encoding.GetString(DB.TemporaryFiles_GetFiles().FirstOrDefault(t => t.File_Name == GetWorkingFilePath(this.TemplateId))?.Content_Bytes ?? new byte[0]);
            }


            var ctlJsonEditor = new SimpleCodeEditor
            {
                Text = jsonTemplateString,
                Mode = "json",
                Width = CssUnit.Percentage(100),
                Height = 400,
                DarkMode = this.IsDarkModeEnabled
            };

            var btnSave = new PostBackButtonLink("Save Release Template", () =>
            {
                try
                {
                    // Parse failures from malformed JSON throw and land in the catch below, so
                    // they are reported like validation errors.
                    var template = ReleaseTemplate.CreateFromJson(ctlJsonEditor.Text);

                    validationResults = template.ValidateTemplate();

                    // Warnings block saving just as errors do, because only ValidNoWarnings takes
                    // the write path.
                    if (validationResults.ValidNoWarnings)
                    {
                        // The editor text is written exactly as typed, not a re-serialized copy of
                        // the parsed template.
                        RaftItems.WriteItem(this.TemplateId, ctlJsonEditor.Text);
                        // Removes the working copy once the item is written, so a later edit
                        // starts from the stored item.
                        DeleteWorkingFile(this.TemplateId.ToString());

                        this.Context.Response.Redirect(ListReleaseTemplatesPage.BuildUrl(this.ApplicationId, false));
                    }
                    else
                    {
                        // Keeps the rejected text as the working JSON so the user's edits are not
                        // lost.
                        SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                    }
                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, while the page shows only its message.
                    this.LogError(ex.Message, ex.ToString());
                    validationResults = new ReleaseTemplateValidationResult(new[] { ex.Message }, Enumerable.Empty<string>());
                    SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                }
            });

            var banner = new BuildMasterBanner(this.ApplicationId, this.Title);
            banner.Add("Release Templates", ListReleaseTemplatesPage.BuildUrl(this.ApplicationId, false));

            // The tabs let the user switch to the visual editor; the third argument marks the JSON
            // tab as the current one.
            this.MainContent.Add(
                banner,
                new ContentContainer(
                    new UnderlinedTabs(
                        new Tab("Visual Editor", ReleaseTemplateOverviewPage.BuildUrl(this.ApplicationId, this.TemplateId), false),
                        new Tab("JSON Editor", BuildUrl(this.ApplicationId, this.TemplateId), true)
                    ),
                    new InfoBox(InfoBoxType.Error, new H2("There are errors with this Release Template."), new Ul(validationResults.Errors.Select(e => new Li("[ERROR] ", e)), validationResults.Warnings.Select(e => new Li("[WARN] ", e)))) { Visible = !validationResults.ValidNoWarnings },
                    ctlJsonEditor,
                    new ActionButtonContainer(
                        new ActionButtonLink
                        {
                            InnerText = "Undo Changes",
                            Color = ButtonColor.Red,
                            ConfirmationMessage = "Are you sure you want to cancel editing? Changes will be reverted.",
                            ActionHandler = ActionHandlerDirective.Create<string>(DeleteWorkingFile, TemplateId.ToString()),
                            RefreshOnClose = true
                        },
                        new PostBackButtonLink("Review Changes", () =>
                        {
                            // Stores the current text before redirecting so the save page works
                            // from these edits.
                            SaveWorkingTemplateJson(this.TemplateId, ctlJsonEditor.Text);
                            this.Context.Response.Redirect(SaveReleaseTemplatePage.BuildUrl(this.ApplicationId, this.TemplateId));
                        }),
                        btnSave
                    )
                )
            );
        }
    }
}
