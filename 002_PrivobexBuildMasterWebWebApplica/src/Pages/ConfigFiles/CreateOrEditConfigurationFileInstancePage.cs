/*
 * Modal page that creates or edits one instance, or template, of a configuration file. A non-empty
 * InstanceName query argument selects edit mode; otherwise the page creates a new entry, and
 * CreateTemplateInstance chooses between a template and an instance. The security interfaces read
 * the configuration file and its instances through lazy values that share a single database call.
 * CreateChildControls does its own fetch, builds the form, prefills it in edit mode and wires a
 * Save button. Save either creates or updates the entry through DB, then closes the modal and
 * passes result values back to the opener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Web.PageFree;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ConfigFiles
{
    [ModalPage(Width = 640, MinimumHeight = 300)]
    [CanonicalUrl("/applications/configuration-files/edit-instance")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ApplicationManageResources)]
    internal sealed class CreateOrEditConfigurationFileInstancePage : BuildMasterSimplePage, ISecuredByApplicationShim, ISecuredByEnvironment
    {
        /// <summary>
        /// Filled from getConfigInfo in the constructor, so this and getInstances share one
        /// database call that runs at most once. First throws if the call returns no configuration
        /// file row.
        /// </summary>
        private readonly Lazy<ConfigurationFiles_Extended> getConfigFile;
        private readonly Lazy<IEnumerable<ConfigurationFileInstances_Extended>> getInstances;

        public CreateOrEditConfigurationFileInstancePage()
        {
            // The closures capture this, so ConfigurationFileId is read when Value is first
            // accessed, not while the constructor runs and the property still holds its default.
            var getConfigInfo = new Lazy<ConfigurationFiles_GetConfigurationFile>(() => DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId));
            this.getConfigFile = new Lazy<ConfigurationFiles_Extended>(() => getConfigInfo.Value.ConfigurationFiles_Extended.First());
            this.getInstances = new Lazy<IEnumerable<ConfigurationFileInstances_Extended>>(() => getConfigInfo.Value.ConfigurationFileInstances_Extended);
        }

        [QueryStringArgument]
        public int ConfigurationFileId { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string InstanceName { get; set; }

        [YNQueryStringArgument(IsOptional = true)]
        public bool? CreateTemplateInstance { get; set; }

        /// <summary>
        /// Gives the application-level security check the owning application of the configuration
        /// file, taken from the lazily loaded row.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId
        {
            get { return this.getConfigFile.Value.Application_Id; }
        }
        int? ISecuredByEnvironment.EnvironmentId
        {
            get
            {
                // In create mode no instance exists yet, so there is no environment to secure by.
                if (string.IsNullOrEmpty(this.InstanceName))
                    return null;

                // Matches the instance name case-insensitively, the same way CreateChildControls
                // finds it. With no match, FirstOrDefault yields the element type's default.
                return
                    (
                        from i in this.getInstances.Value
                        where string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase)
                        select i.Environment_Id
                    )
                    .FirstOrDefault();

            }
        }

        /// <summary>
        /// Edit-mode URL. Passing a name makes the page read that instance and lock the name field.
        /// </summary>
        public static string BuildUrl(int configurationFileId, string instanceName)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFileInstancePage>(Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(InstanceName), instanceName));
        }
        /// <summary>
        /// Create-mode URL. No instance name is passed, and the flag chooses whether a template or
        /// an instance is created.
        /// </summary>
        public static string BuildUrl(int configurationFileId, bool createTemplateInstance)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditConfigurationFileInstancePage>(Arg(nameof(ConfigurationFileId), configurationFileId), Arg(nameof(CreateTemplateInstance), createTemplateInstance));
        }

        protected override void CreateChildControls()
        {
            // A separate fetch from the lazy one used by the security interfaces, so this page
            // loads the configuration file twice.
            var configInfo = DB.ConfigurationFiles_GetConfigurationFile(this.ConfigurationFileId, YNIndicator.Yes);
            var configFile = configInfo.ConfigurationFiles_Extended.First();

            // A missing flag means a regular instance. In edit mode this value is overwritten from
            // the stored instance.
            var isTemplate = this.CreateTemplateInstance ?? false;
            // Decides whether the template dropdown is shown and whether its value is sent on
            // save.
            var hasTemplates = configInfo.ConfigurationFileInstances_Extended.Any(i => i.Template_Indicator == YNIndicator.Yes);

            var txtInstanceName = new AhTextInput
            {
                Required = true,
                MaxLength = 100
            };

            // The empty-valued first item lets the user leave the instance unrestricted.
            // AH.ParseInt turns the selected value into the environment id at save.
            var ddlEnvironment = new SelectList();
            ddlEnvironment.Items.Add(new SelectListItem("(no environment)", string.Empty));
            // Lists only environments where the user may manage resources for this application. A
            // user therefore cannot restrict an instance to an environment they cannot manage.
            ddlEnvironment.Items.AddRange(from e in DB.Environments_GetEnvironments()
                                          where WebUserContext.CanPerformTask(BuildMasterSecuredTask.ApplicationManageResources, applicationId: configFile.Application_Id, environmentId: e.Environment_Id)
                                          select new SelectListItem(e.Environment_Name, e.Environment_Id.ToString()));

            var ddlTransformType = new SelectList();
            ddlTransformType.Items.AddRange(
                from t in ConfigurationFileTransformTypeCodes.GetValues()
                select new SelectListItem(ConfigurationFileTransformTypeCodes.GetName(t), t)
            );
            
            // The empty value of "(no template)" becomes null through AH.NullIf when saving.
            var ddlTemplateInstance = new SelectList
            {
                Items =
                {
                    new SelectListItem("(no template)", string.Empty)
                }
            };
            // Only template entries can be chosen as the template for a regular instance.
            ddlTemplateInstance.Items.AddRange(
                from i in configInfo.ConfigurationFileInstances_Extended
                where i.Template_Indicator == YNIndicator.Yes
                select new SelectListItem(i.Instance_Name, i.Instance_Name)
            );

            var ddlEditorType = new SelectList(
                from t in ConfigurationFileInstanceEditorTypes.GetValues()
                select new SelectListItem(ConfigurationFileInstanceEditorTypes.GetName(t), t)
            );

            var ctlError = new InfoBox(InfoBoxType.Error)
            {
                Visible = false
            };

            // Edit mode. The name is read-only because the update is keyed on the query-string
            // name, not on the text box.
            if (!string.IsNullOrEmpty(this.InstanceName))
            {
                txtInstanceName.Value = this.InstanceName;
                txtInstanceName.ReadOnly = true;

                // First throws if no instance has this name.
                var instance = configInfo.ConfigurationFileInstances_Extended.First(i => string.Equals(i.Instance_Name, this.InstanceName, StringComparison.OrdinalIgnoreCase));

                ddlEnvironment.SelectedValue = instance.Environment_Id.ToString();
                isTemplate = instance.Template_Indicator == YNIndicator.Yes;

                // A template stores a transform type and a regular instance stores the template it
                // uses, so only one dropdown is prefilled.
                if (isTemplate)
                    ddlTransformType.SelectedValue = instance.TransformType_Code;
                else
                    ddlTemplateInstance.SelectedValue = instance.Template_Instance_Name;

                // A stored null editor type falls back to "T", the same default used for typeCode
                // in the close arguments.
                ddlEditorType.SelectedValue = instance.EditorType_Code ?? "T";

                this.Title =
                    "Edit "
                    + configFile.FilePath_Text + " "
                    + this.InstanceName + " "
                    + (isTemplate ? "Template" : "Instance");
            }
            else
            {
                this.Title =
                    "Create "
                    + configFile.FilePath_Text + " "
                    + (isTemplate ? "Template" : "Instance");
            }

            // The click handler captures the controls and the isTemplate and hasTemplates values
            // computed while building the page.
            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save",
                ClickAsync = async () =>
                {
                    if (string.IsNullOrEmpty(this.InstanceName))
                    {
                        // The duplicate check counts only active instances and compares
                        // case-insensitively. An inactive instance with the same name does not
                        // block creation.
                        bool instanceExists = configInfo.ConfigurationFileInstances_Extended
                            .Any(i => string.Equals(i.Instance_Name, txtInstanceName.Value, StringComparison.OrdinalIgnoreCase) && i.Active_Indicator == YNIndicator.Yes);

                        if (instanceExists)
                        {
                            ctlError.Controls.Add(new LiteralHtml("The specified instance name already exists. Please choose a unique name."));
                            ctlError.Visible = true;
                            return;
                        }

                        // The template name is sent only for non-templates when templates exist,
                        // and the transform type only for templates. Empty selections become null.
                        await DB.ConfigurationFiles_CreateConfigurationFileInstanceAsync(
                            this.ConfigurationFileId,
                            txtInstanceName.Value,
                            AH.ParseInt(ddlEnvironment.SelectedValue),
                            isTemplate,
                            (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                            isTemplate ? AH.NullIf(ddlTransformType.SelectedValue, string.Empty) : null,
                            ddlEditorType.SelectedValue
                        );
                        // Hands the opener what it needs for the new entry, including its edit and
                        // delete URLs. typeCode falls back to "T" when a template has an empty
                        // transform type, because NullIf turns "" into null.
                        this.CloseModalWindowWithArgs(
                            new
                            {
                                instanceName = txtInstanceName.Value,
                                isTemplate = isTemplate,
                                isNew = true,
                                templateName = string.Empty,
                                templateInstanceName = (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                                environmentId = AH.ParseInt(ddlEnvironment.SelectedValue),
                                environmentValue = ddlEnvironment.SelectedValue,
                                editUrl = CreateOrEditConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, txtInstanceName.Value),
                                deleteUrl = DeleteConfigurationFileInstancePage.BuildUrl(this.ConfigurationFileId, txtInstanceName.Value),
                                typeCode = (isTemplate ? AH.NullIf(ddlTransformType.SelectedValue, string.Empty) : ddlEditorType.SelectedValue) ?? "T"
                            }
                        );
                    }
                    else
                    {
                        // Uses the query-string name as the key. The transform type is passed as
                        // selected, without the empty-to-null conversion the create branch
                        // applies.
                        await DB.ConfigurationFiles_UpdateConfigurationFileInstanceAsync(
                            this.ConfigurationFileId,
                            this.InstanceName,
                            AH.ParseInt(ddlEnvironment.SelectedValue),
                            YNIndicator.Yes,
                            (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null,
                            isTemplate ? ddlTransformType.SelectedValue : null,
                            ddlEditorType.SelectedValue
                        );
                        // Returns only the fields an edit can change, since the name and template
                        // status stay fixed.
                        this.CloseModalWindowWithArgs(
                            new
                            {
                                environmentId = AH.ParseInt(ddlEnvironment.SelectedValue),
                                environmentValue = ddlEnvironment.SelectedValue,
                                typeCode = (isTemplate ? AH.NullIf(ddlTransformType.SelectedValue, string.Empty) : ddlEditorType.SelectedValue) ?? "T",
                                templateInstanceName = (!isTemplate && hasTemplates) ? AH.NullIf(ddlTemplateInstance.SelectedValue, string.Empty) : null
                            }
                        );
                    }
                }
            };

            // Template dropdown: shown only for non-templates when templates exist. Environment
            // field: hidden for templates unless a non-empty environment is selected, as when
            // editing a template that has one. Editor type: shown only for regular instances.
            // Transform type: shown only for templates.
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Use template:", ddlTemplateInstance) { Visible = !isTemplate && hasTemplates },
                new SlimFormField((isTemplate ? "Template" : "Instance") + " name:", txtInstanceName),
                new SlimFormField("Restrict to environment:", ddlEnvironment)
                {
                    HelpText = "This is used to provide environment-level permissions for this instance."
                    , Visible = !isTemplate || !string.IsNullOrEmpty(ddlEnvironment.SelectedValue)
                },
                new SlimFormField("Editor type:", ddlEditorType) { Visible = !isTemplate },
                new SlimFormField("Template type:", ddlTransformType)
                {
                    Visible = isTemplate,
                    HelpText = CreateOrEditConfigurationFilePage.GetTemplateHelpText()
                },
                new ActionButtonContainer(
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
