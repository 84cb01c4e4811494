/*
 * Shows the variables accessible from one scope as a table inside a titled container, with
 * bulk-edit and add links and per-row edit and delete controls when editing is allowed. Every
 * modal link and the delete button name this div as the control to refresh when they close.
 * Deletion goes through the DeleteVariable AJAX method, which rechecks permissions against the
 * stored variable.
 */
using System;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Variables;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    internal sealed class VariableSummary : Div
    {
        /// <summary>
        /// Wraps the optional scope IDs into a context object and delegates to the context-based
        /// constructor.
        /// </summary>
        public VariableSummary(int? environmentId = null, int? serverId = null, int? serverRoleId = null, int? applicationGroupId = null, int? Application_Id = null)
            : this(new Privobex.BuildMaster.Extensibility.SimpleBuildMasterContext(applicationGroupId: applicationGroupId, applicationId: Application_Id, environmentId: environmentId, serverId: serverId, serverRoleId: serverRoleId))
        {
        }
        public VariableSummary(IBuildMasterContext context)
        {
            this.ID = "variable-summary";
            this.IsIdRequired = true;
            this.Classes.Add("variable-summary");

            // Editing needs manage permission and, while infrastructure sync is enabled, a context
            // scoped to an application group, application or deployable. For example, with sync on
            // and only an environment ID set, the links stay hidden.
            var canEdit = Privobex.BuildMaster.Util.Variables.UserCanManage(context) 
                && (!BuildMasterConfig.InfrastructureSync.Enabled 
                    || context.ApplicationGroupId.HasValue 
                    || context.ApplicationId.HasValue
                    || context.DeployableId.HasValue);

            var variables = BuildMasterVariable.GetVariablesAccessibleFromScope(context, null, null, null);

            // The empty-state row mentions the "add" link only when that link is visible.
            this.Controls.Add(
                new TitledContainer(
                    new TitledContainerHeading(
                        "Variables",
                        new Div(
                            new ModalHyperLink(EditJsonVariablesPage.BuildUrl(context), "bulk edit") { UpdateOnClose = this },
                            " | ",
                            new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(context), "add") { UpdateOnClose = this }
                        )
                        {
                            Visible = canEdit
                        }
                    ),
                    new StyledTable(
                        variables.Select(v => new VariableRow(v, this, canEdit)),
                        new StyledTableRow("There are no variables defined at the current scope. " + (canEdit ? "Use the \"add\" link in the upper-right corner of this box to add one." : "")) { Visible = !variables.Any() }
                    )
                )
            );
        }

        [AjaxMethod, ForceManualTaskValidation]
        private static void DeleteVariable(int variableId)
        {
            // A variable that no longer exists returns quietly, so a repeated delete is not an
            // error.
            var variable = DB.Variables_GetVariable(variableId);
            if (variable == null)
                return;

            // Permission is checked against the stored variable itself, not the page's context,
            // before the row is removed.
            Privobex.BuildMaster.Util.Variables.ValidateManagePermissions(variable);

            DB.Variables_DeleteVariable(variableId);
        }

        private sealed class VariableRow : StyledTableRow
        {
            public VariableRow(BuildMasterVariable variable, Div parent, bool canEdit)
            {
                // A row is editable only when the summary allows editing, the variable has a
                // single scope and that scope is not Default. Other rows get plain text and a
                // disabled delete icon with an explanatory tooltip.
                var isEditable = canEdit && !variable.HasMultipleScopes && variable.Scope != BuildMasterVariableScope.Default;

                // Sensitive values are shown only as "(hidden)", in both the text and the
                // edit-link label.
                var value = variable.Sensitive ? "(hidden)" : AH.CoalesceString(variable.UnprocessedValue, "(empty)");

                this.Cells.Add(new StyledTableCell(variable.Name));
                this.Cells.Add(new StyledTableCell(
                    new Span(value) { Visible = !isEditable },
                    new ModalHyperLink(CreateOrEditVariablePage.BuildUrl(variable.Id), value) { Visible = isEditable, UpdateOnClose = parent }
                ));
                this.Cells.Add(new StyledTableCell(new ActionButtonContainer(
                    new SmallDeleteActionButton(
                        ActionHandlerDirective.Create(DeleteVariable, variable.Id),
                        "Deleting a variable may affect deployments and your scripts. Are you sure you want to delete this variable?"
                    )
                    {
                        Visible = isEditable,
                        UpdateOnClose = parent
                    },
                    new Span
                    {
                        Class = "icon delete disabled",
                        Attributes =
                        {
                            { "title", "This variable value cannot be edited or deleted because either your account does not have permission or it has multiple scopes. Visit the Variables page to delete it." }
                        },
                        Visible = !isEditable
                    }
                )));
            }
        }
    }
}
