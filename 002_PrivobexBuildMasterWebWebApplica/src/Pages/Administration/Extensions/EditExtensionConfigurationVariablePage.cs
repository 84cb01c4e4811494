/*
 * Edits the value of one extension configuration variable, optionally at a chosen scope, inside a
 * modal page. The page checks that the name is defined and loads its metadata. When an id is
 * given, it also loads the stored variable. It then builds a value box and six scope drop-downs
 * whose initial selections come from that variable. Drop-down items beyond "any" are loaded only
 * when ExpandScopes is set, which also makes the scope fields visible. The Save handler reads
 * these controls back to create, update or delete the database row, then closes the modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Tables = Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Variables;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensions)]
    [ModalPage(Width = 650, Height = 500)]
    [CanonicalUrl("/administration/extensions/extension/variables/edit")]
    internal sealed class EditExtensionConfigurationVariablePage : BuildMasterSimplePage
    {
        /// <summary>
        /// A null variableId opens the page for a new variable; expandScopes true shows the scope
        /// pickers, as the "Create at different scope..." link below does.
        /// </summary>
        public static string BuildUrl(string variableName, int? variableId = null, bool expandScopes = false)
        {
            return HttpArgumentProvider.BuildUrl<EditExtensionConfigurationVariablePage>(
                Arg(nameof(VariableName), variableName),
                Arg(nameof(VariableId), variableId),
                Arg(nameof(ExpandScopes), expandScopes)
            );
        }

        [QueryStringArgument]
        public string VariableName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? VariableId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public bool ExpandScopes { get; set; }

        protected async override Task CreateChildControlsAsync()
        {
            this.Title = "Edit $" + this.VariableName;

            // Rejects names that are not defined extension variables before their metadata is
            // read.
            if (!ExtensionConfigurationVariable.IsDefined(this.VariableName))
                throw new InvalidOperationException("Invalid extension or variable name.");

            var info = ExtensionConfigurationVariable.GetExtensionVariable(this.VariableName);

            Tables.Variables variable = null;
            if (this.VariableId != null)
            {
                // Loads the stored row being edited; without an id, variable stays null and Save
                // has no existing row to pass.
                variable = DB.Variables_GetVariable(this.VariableId);
            }

            IEnumerable<string> suggestions = null;
            if (info.SuggestionProvider != null)
            {
                // The provider type named in the variable's metadata is created through its
                // parameterless constructor and handed an empty Config, so suggestions are
                // computed without any saved configuration values.
                var suggestionProvider = (ISuggestionProvider)Activator.CreateInstance(info.SuggestionProvider);
                suggestions = await suggestionProvider.GetSuggestionsAsync(new Config());
            }

            // Each drop-down starts with an "any" item whose empty value stands for no scope; the
            // selection comes from the stored row's scope id, or is null for a new variable.
            var ddlEnvironment = new SelectList(new[] { new SelectListItem("any environment", "") }) { SelectedValue = variable?.Environment_Id?.ToString() };
            var ddlServerRole = new SelectList(new[] { new SelectListItem("any server role", "") }) { SelectedValue = variable?.ServerRole_Id?.ToString() };
            var ddlServer = new SelectList(new[] { new SelectListItem("any server", "") }) { SelectedValue = variable?.Server_Id?.ToString() };

            // Real choices are queried only when scopes are expanded; otherwise each list holds
            // just the "any" item and sits in a hidden container.
            if (this.ExpandScopes)
            {
                ddlEnvironment.Items.AddRange(
                    from e in DB.Environments_GetEnvironments()
                    select new SelectListItem(e.Environment_Name, e.Environment_Id.ToString())
                );
                ddlServerRole.Items.AddRange(
                    from r in DB.ServerRoles_GetServerRoles()
                    select new SelectListItem(r.ServerRole_Name, r.ServerRole_Id.ToString())
                );
                ddlServer.Items.AddRange(
                    from s in DB.Servers_GetServers()
                    select new SelectListItem(s.Server_Name, s.Server_Id.ToString())
                );
            }

            var ddlApplicationGroup = new SelectList(new[] { new SelectListItem("any application group", "") }) { SelectedValue = variable?.ApplicationGroup_Id?.ToString() };
            var ddlApplication = new SelectList(new[] { new SelectListItem("any application", "") }) { SelectedValue = variable?.Application_Id?.ToString() };
            var ddlDeployable = new SelectList(new[] { new SelectListItem("any deployable", "") }) { SelectedValue = variable?.Deployable_Id?.ToString() };
            if (this.ExpandScopes)
            {
                ddlApplicationGroup.Items.AddRange(
                    from g in DB.ApplicationGroups_GetApplicationGroups()
                    select new SelectListItem(g.ApplicationGroup_Name, g.ApplicationGroup_Id.ToString())
                );
                ddlApplication.Items.AddRange(
                    from a in ApplicationCache.GetApplications(false)
                    select new SelectListItem(a.Application_Name, a.Application_Id.ToString())
                );
                ddlDeployable.Items.AddRange(
                    from d in DB.Applications_GetDeployables(null)
                    select new SelectListItem(d.Deployable_Name, d.Deployable_Id.ToString())
                );
            }


            var txtValue = new AhTextInput
            {
                AutoCompleteValues = suggestions,
                Required = info.Required, 
                Placeholder = info.DefaultValue,
                Value = PrivobexLib.UTF8Encoding.GetString(variable?.Variable_Value ?? new byte[0]),
                Type = AH.Switch<ExpectedValueDataType, ValidationType>(info?.Type ?? default(ExpectedValueDataType))
                    .Case(ExpectedValueDataType.Integer, ValidationType.Integer)
                    .Case(ExpectedValueDataType.Boolean, ValidationType.Boolean)
                    .Case(ExpectedValueDataType.Byte, ValidationType.Byte)
                    .Default(ValidationType.None)
                    .End()
            };

            var btnSave = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // A non-empty value is written with the selected scope ids, passing the
                    // existing row's id when there is one, or null when there is no row.
                    if (!string.IsNullOrEmpty(txtValue.Value))
                    {
                        DB.Variables_CreateOrUpdateVariable(
                            variableName: this.VariableName,
                            variableFunction: "S",
                            variableValue: PrivobexLib.UTF8Encoding.GetBytes(txtValue.Value),
                            environmentId: AH.ParseInt(ddlEnvironment.SelectedValue),
                            serverRoleId: AH.ParseInt(ddlServerRole.SelectedValue),
                            serverId: AH.ParseInt(ddlServer.SelectedValue),
                            applicationGroupId: AH.ParseInt(ddlApplicationGroup.SelectedValue),
                            applicationId: AH.ParseInt((ddlApplication.SelectedValue)),
                            deployableId: AH.ParseInt(ddlDeployable.SelectedValue),
                            sensitive: false,
                            evaluateVariables: false,
                            variableId: variable?.Variable_Id
                        );
                    }
                    else if (variable != null && !this.ExpandScopes)
                    {
                        // An emptied value deletes the edited row only outside expanded-scope
                        // mode. For example, VariableId 5 with a cleared box and ExpandScopes
                        // false removes row 5, while the same input in expanded mode changes
                        // nothing.
                        DB.Variables_DeleteVariable(variable.Variable_Id);
                    }

                    // Closes the modal after either branch, including when nothing was written.
                    this.CloseModalWindow(false);
                }
            );

            // The scope fields sit in one container shown only with ExpandScopes, and the
            // deployable field also needs legacy deployables enabled or a stored deployable scope.
            // The "Create at different scope..." button appears only when scopes are not expanded,
            // and it reopens this page with no id.
            this.MainContent.Add(
                new SlimFormField("Extension:", info.ExtensionName),
                new SlimFormField("Variable name:", new Element("code", "$" + this.VariableName)),
                new SlimFormField("Description:", info.Description),
                new SimplePageControl(
                    new SlimFormField("Environment:", ddlEnvironment),
                    new SlimFormField("Server role:", ddlServerRole),
                    new SlimFormField("Server:", ddlServer),
                    new SlimFormField("Application group:", ddlApplicationGroup),
                    new SlimFormField("Application", ddlApplication),
                    new SlimFormField("Deployable", ddlDeployable) { Visible = BuildMasterConfig.Legacy.Deployables || variable?.Deployable_Id != null }
                ) { Visible = this.ExpandScopes },
                new SlimFormField("Value:", txtValue),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(BuildUrl(this.VariableName, null, true), "Create at different scope...") { Class = "button solid grey"}
                    ) { Visible = !this.ExpandScopes },
                    btnSave,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Configuration handed to suggestion providers: every property lookup returns a new, empty
        /// ComponentConfigurationValue, and there is no editor context.
        /// </summary>
        public class Config : IComponentConfiguration
        {
            ComponentConfigurationValue IComponentConfiguration.this[string propertyName] => new ComponentConfigurationValue();
            object IComponentConfiguration.EditorContext => null;
        }
    }
}
