/*
 * A modal page that creates a configuration file for an application, or edits an existing one when
 * ConfigurationFileId is in the query string. The constructor defers the file lookup through a
 * Lazy, so the security shim and the form builder share one query. CreateChildControlsAsync fills
 * the form from the stored file when editing, or from the application's deployables and every
 * environment when creating. It also wires a Save handler that works inside a DB.Context
 * transaction. Creating can add a template instance and one instance per selected tag, then closes
 * with the edit page URL; editing closes with the saved text values.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [CanonicalUrl("/applications/configuration-files/create")]
    [ModalPage(Width = 640, MinimumHeight = 300)]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageCodeDeployables)]
    internal sealed class CreateOrEditConfigurationFilePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// Holds the stored file row, or null when no row matches ConfigurationFileId, since
        /// FirstOrDefault is used.
        /// </summary>
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;

        public CreateOrEditConfigurationFilePage()
        {
            // The lambda reads ConfigurationFileId only when Value is first read, so query-string
            // binding must have set it before any caller touches getConfigFile.
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId).ConfigurationFiles_Extended.FirstOrDefault());
        }

        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ConfigurationFileId { get; set; }

        /// <summary>
        /// The application used for the security check: when editing, it comes from the stored file
        /// and not the query string, so ?ConfigurationFileId=7&amp;ApplicationId=3 is checked
        /// against file 7's application. For create it falls back to ApplicationId.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId
        {
            get
            {
                if (this.ConfigurationFileId != null)
                    return this.getConfigFile.Value.Application_Id;
                return this.ApplicationId;
            }
        }

        /// <summary>
        /// Pass applicationId to reach the create form, or configurationFileId to reach the edit
        /// form.
        /// </summary>
        public static string BuildUrl(int? applicationId = null, int? configurationFileId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFilePage>(
                SimplePageBase.Arg("ApplicationId", applicationId),
                SimplePageBase.Arg("ConfigurationFileId", configurationFileId)
            );
        }
        /// <summary>
        /// Loads an embedded resource named from this class's namespace plus
        /// ".TemplateHelpText.html" and returns it as raw HTML; the resource must be in the
        /// assembly, because StreamReader rejects a null stream.
        /// </summary>
        public static LiteralHtml GetTemplateHelpText()
        {
            using (var stream = typeof(CreateOrEditConfigurationFilePage).Assembly.GetManifestResourceStream(typeof(CreateOrEditConfigurationFilePage).Namespace + ".TemplateHelpText.html"))
            using (var reader = new StreamReader(stream))
                return new LiteralHtml(reader.ReadToEnd());
        }

        protected override async Task CreateChildControlsAsync()
        {
            var txtFilePath = new AhTextInput { Required = true, MaxLength = 500 };
            var txtName = new AhTextInput { MaxLength = 100, Placeholder = "use file name" };
            var txtDescription = new AhTextArea { Placeholder = "none", Rows = 5 };
            // The empty-valued first entry is the no-deployable choice.
            var ddlDeployable = new SelectList { Items = { new SelectListItem("(none)", string.Empty) } };
            var ctlInstances = new TagTextBox { AllowTagCreation = true};
            // An empty value means no templating; the Save handler tests for it to decide whether
            // to create a template instance.
            var ddlTemplateType = new SelectList { Items = { new SelectListItem("No templating", string.Empty)} };

            // Each transform type code becomes an item with its name as text and its code as
            // value.
            ddlTemplateType.Items.AddRange(ConfigurationFileTransformTypeCodes.GetValues().Select(t => new SelectListItem(ConfigurationFileTransformTypeCodes.GetName(t), t.ToString())));
            
            // Goes through the shim, so in edit mode the application is the one that owns the
            // file; First below throws if none is found.
            var appInfo = await DB.Applications_GetApplicationAsync(((ISecuredByApplicationShim)this).ApplicationId);
            var application = appInfo.Applications_Extended.First();

            if (this.ConfigurationFileId != null)
            {
                var file = this.getConfigFile.Value;
                txtFilePath.Value = file.FilePath_Text;
                txtName.Value = file.ConfigurationFile_Name;
                txtDescription.Value = file.Description_Text;

                ddlDeployable.Items.AddRange(
                    appInfo.Deployables_Extended.Select(
                        d => new SelectListItem(
                            d.Deployable_Name,
                            d.Deployable_Id.ToString()
                        )
                    )
                );
                // Preselects the deployable the file is stored with.
                ddlDeployable.SelectedValue = file.Deployable_Id.ToString();

                this.Title = "Edit " + (file.ConfigurationFile_Name ?? file.FilePath_Text);
            }
            else
            {
                ddlDeployable.Items.AddRange(
                    appInfo.Deployables_Extended.Select(
                        d => new SelectListItem(
                            d.Deployable_Name,
                            d.Deployable_Id.ToString()
                        )
                    )
                );

                // In create mode every environment is offered as a tag and all are preselected, so
                // by default one instance is made per environment.
                var environments = (await DB.Environments_GetEnvironmentsAsync()).Select(e => e.Environment_Name).ToList();

                ctlInstances.Tags = environments;
                ctlInstances.SelectedTags.AddRange(environments);

                this.Title = "Create " + application.Application_Name + " Configuration File";
            }

            var updateButton = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    using (var db = new DB.Context())
                    {
                        // Nothing is committed unless the handler reaches CommitTransaction at the
                        // end; an exception before it skips the commit.
                        db.BeginTransaction();

                        if (this.ConfigurationFileId != null)
                        {
                            // "Y" keeps the file active; the deactivate page passes "N" to the
                            // same update. An empty alias or description is stored as null.
                            await db.ConfigurationFiles_UpdateConfigurationFileAsync(this.ConfigurationFileId, "Y", txtName.Value.NullIf(string.Empty), txtFilePath.Value, txtDescription.Value.NullIf(string.Empty), ddlDeployable.SelectedValue.ParseInt());

                            var configurationFileId = this.ConfigurationFileId.Value;

                            // Hands the saved alias, path and description back to the opener, with
                            // empty alias and description as null.
                            this.CloseModalWindowWithArgs(new { name = txtName.Value.NullIf(string.Empty), path = txtFilePath.Value, desc = txtDescription.Value.NullIf(string.Empty) });
                        }
                        else
                        {
                            // Maps environment names to ids case-insensitively, so a tag "prod"
                            // still matches environment "Prod". Values are nullable so that a
                            // newly typed tag with no environment yields null below.
                            var environments = (await db.Environments_GetEnvironmentsAsync()).ToDictionary(n => n.Environment_Name, n => (int?)n.Environment_Id, StringComparer.OrdinalIgnoreCase);

                            var configurationFileId =
                                DB.ConfigurationFiles_CreateConfigurationFile(
                                    ApplicationId: this.ApplicationId,
                                    DeployableId: ddlDeployable.SelectedValue.ParseInt(),
                                    FilePath: txtFilePath.Value,
                                    Name: txtName.Value.NullIf(string.Empty),
                                    Description: txtDescription.Value.NullIf(string.Empty)
                                ).Value;

                            // When a template type is chosen, a "Template" instance is created
                            // first, flagged Yes, carrying the transform type code.
                            if (!string.IsNullOrEmpty(ddlTemplateType.SelectedValue))
                            {
                                await db.ConfigurationFiles_CreateConfigurationFileInstanceAsync(configurationFileId, "Template", null, YNIndicator.Yes, null, ddlTemplateType.SelectedValue, "T");
                            }

                            // add selected environments
                            foreach (string instanceString in ctlInstances.SelectedTags)
                            {
                                // Each selected tag becomes an instance bound to its environment
                                // id, or null for an unknown name. It points at "Template" when
                                // templating is on and uses editor code "K" only when the chosen
                                // type is "K", else "T". Example: tag "Test" with type "K" gives
                                // template "Template" and editor "K".
                                await db.ConfigurationFiles_CreateConfigurationFileInstanceAsync(
                                    configurationFileId,
                                    instanceString,
                                    environments.GetValueOrDefault(instanceString),
                                    "N",
                                    !string.IsNullOrEmpty(ddlTemplateType.SelectedValue) ? "Template" : null,
                                    null,
                                    ddlTemplateType.SelectedValue == "K" ? "K" : "T"
                                );
                            }

                            // After a create, the modal returns the edit page URL of the new file.
                            this.CloseModalWindowWithArgs(EditConfigurationFilePage.BuildUrl(configurationFileId));
                        }

                        // Runs after the modal is closed in both branches, so the window's close
                        // call comes before the commit.
                        db.CommitTransaction();
                    }
                }
            };

            // Deployable shows only when legacy deployables are enabled; Instances and Templating
            // show only when creating, since the edit path saves neither.
            this.MainContent.Add(
                new SlimFormField("File name:", txtFilePath),
                new SlimFormField("Alias:", txtName) { HelpText = new LiteralHtml("An alias is optional, and if entered, it will replace all instances of the file name in the UI.") },
                new SlimFormField("Description:", txtDescription),
                new SlimFormField("Deployable:", ddlDeployable) { Visible = BuildMasterConfig.Legacy.Deployables },
                new SlimFormField("Instances:",  ctlInstances) { Visible =  ConfigurationFileId == null },
                new SlimFormField("Templating:", ddlTemplateType) { Visible = this.ConfigurationFileId == null, HelpText =  GetTemplateHelpText()},
                new ActionButtonContainer(
                    updateButton,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
