/*
 * A modal page lets a user edit every variable in one scope as JSON and saves the changes in a
 * single database transaction. The scope comes from six optional query-string ids: BuildUrl writes
 * them and the matching properties read them back. CreateChildControls passes the ids to a
 * JsonVariableEditor, shows the scope names, and on Save applies the editor's added, updated and
 * deleted variables. A successful save closes the modal; a failure shows the exception message.
 * ValidatePrivileges picks the secured task to demand from which kinds of scope id are set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Variables
{
    [ModalPage(Width = 720, Height = 600)]
    [CanonicalUrl("/variables/edit-json")]
    [PageTitle("System Variables")]
    internal sealed class EditJsonVariablesPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Copies the six scope ids from the context, so the editor opens on the scope the user is
        /// already viewing.
        /// </summary>
        public static string BuildUrl(IBuildMasterContext context)
        {
            return BuildUrl(context.EnvironmentId, context.ServerRoleId, context.ServerId, context.ApplicationGroupId, context.ApplicationId, context.DeployableId);
        }
        /// <summary>
        /// Each query key comes from nameof on the matching property, so a key keeps matching its
        /// property's name if the property is renamed.
        /// </summary>
        public static string BuildUrl(int? environmentId = null, int? serverRoleId = null, int? serverId = null, int? applicationGroupId = null, int? applicationId = null, int? deployableId = null)
        {
            return HttpArgumentProvider.BuildUrl<EditJsonVariablesPage>(
                Arg(nameof(ServerId), serverId), 
                Arg(nameof(ServerRoleId), serverRoleId), 
                Arg(nameof(EnvironmentId), environmentId), 
                Arg(nameof(ApplicationId), applicationId), 
                Arg(nameof(ApplicationGroupId), applicationGroupId), 
                Arg(nameof(DeployableId), deployableId)
            );
        }

        /// <summary>
        /// All six ids are optional; when none is set the page edits global variables, which
        /// EnumerateScopeNames labels "Global".
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public int? ServerId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ServerRoleId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? EnvironmentId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? ApplicationGroupId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        protected override void CreateChildControls()
        {
            // The editor gets the same scope ids so it can load and compare the variables of
            // exactly this scope.
            var ctlEditor = new JsonVariableEditor
            {
                ServerId = this.ServerId,
                ServerRoleId = this.ServerRoleId,
                EnvironmentId = this.EnvironmentId,
                ApplicationId = this.ApplicationId,
                ApplicationGroupId = this.ApplicationGroupId,
                DeployableId = this.DeployableId
            };

            // Stays hidden until a save fails.
            var ctlError = new InfoBox { Visible = false, BoxType = InfoBoxType.Error };
            this.MainContent.Add(
                ctlError,
                new SlimFormField("Scope:", string.Join(", ", this.EnumerateScopeNames())),
                new SlimFormField("Variable JSON:", ctlEditor) { HelpText = JsonVariableEditor.HelpText },
                new ActionButtonContainer(
                    new PostBackButtonLink("Save", () =>
                    {
                        // Any exception, whether from computing the differences or from the
                        // database, lands in the catch, and the modal stays open.
                        try
                        {
                            var differences = ctlEditor.GetVariableDifferences();

                            using (var context = new DB.Context())
                            {
                                // All creates, updates and deletes are issued between
                                // BeginTransaction and CommitTransaction so they are committed
                                // together.
                                context.BeginTransaction();

                                // New variables take this page's scope ids and pass null as the
                                // final argument, unlike updates, which pass the existing record's
                                // id. Values are stored as UTF-8 bytes, and the Sensitive and
                                // EvaluateVariables flags are cast to YNIndicator.
                                foreach (var added in differences.Added)
                                {
                                    context.Variables_CreateOrUpdateVariable(
                                        added.Key,
                                        added.Value.TypeCode,
                                        PrivobexLib.UTF8Encoding.GetBytes(added.Value.Value),
                                        this.EnvironmentId,
                                        this.ServerRoleId,
                                        this.ServerId,
                                        this.ApplicationGroupId,
                                        this.ApplicationId,
                                        this.DeployableId,
                                        (YNIndicator)added.Value.Sensitive,
                                        (YNIndicator)added.Value.EvaluateVariables,
                                        null);
                                }

                                foreach (var updated in differences.Updated)
                                {
                                    // Updated variables keep the scope stored on their existing
                                    // record and take their type from the edited JSON, and the
                                    // record's id is passed so that row is updated in place.
                                    context.Variables_CreateOrUpdateVariable(
                                        updated.Key.Variable_Name,
                                        updated.Value.TypeCode,
                                        PrivobexLib.UTF8Encoding.GetBytes(updated.Value.Value),
                                        updated.Key.Environment_Id,
                                        updated.Key.ServerRole_Id,
                                        updated.Key.Server_Id,
                                        updated.Key.ApplicationGroup_Id,
                                        updated.Key.Application_Id,
                                        updated.Key.Deployable_Id,
                                        (YNIndicator)updated.Value.Sensitive,
                                        (YNIndicator)updated.Value.EvaluateVariables,
                                        updated.Key.Variable_Id
                                    );
                                }

                                // Deletes go by record id alone, so no scope ids are needed.
                                foreach (var deleted in differences.Deleted)
                                {
                                    context.Variables_DeleteVariable(deleted.Variable_Id);
                                }

                                // Runs only after all three loops finish without throwing; the
                                // modal closes only after the commit.
                                context.CommitTransaction();
                            }

                            this.CloseModalWindow();
                        }
                        catch (Exception ex)
                        {
                            ctlError.Visible = true;
                            // The message is added as a new paragraph under the error box, so a
                            // second failed save in the same control tree adds a second line.
                            ctlError.Controls.Add(new P("There was an error saving the variables JSON: " + ex.Message));
                        }
                    }),
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Yields one label for each set id in a fixed order: server, server role, environment,
        /// application, application group, deployable. For example, ServerId 3 with EnvironmentId 1
        /// gives "Server: …" then "Environment: …". The application name comes from
        /// ApplicationCache; the other names come from database lookups. Calls to First() throw if
        /// a lookup returns no rows.
        /// </summary>
        private IEnumerable<string> EnumerateScopeNames()
        {
            if (this.ServerId != null)
                yield return "Server: " + DB.Servers_GetServer(this.ServerId).Servers.First().Server_Name;
            if (this.ServerRoleId != null)
                yield return "Server role: " + DB.ServerRoles_GetServerRole(this.ServerRoleId).ServerRole_Name;
            if (this.EnvironmentId != null)
                yield return "Environment: " + DB.Environments_GetEnvironment(this.EnvironmentId).Environments_Extended.First().Environment_Name;
            if (this.ApplicationId != null)
                yield return "Application: " + ApplicationCache.GetApplication(this.ApplicationId.Value).Application_Name;
            if (this.ApplicationGroupId != null)
                yield return "Application group: " + DB.ApplicationGroups_GetApplicationGroup(this.ApplicationGroupId).ApplicationGroup_Name;
            if (this.DeployableId != null)
                yield return "Deployable: " + DB.Applications_GetDeployable(this.DeployableId).First().Deployable_Name;
            // "Global" is yielded only when every id is null, so it never appears next to a named
            // scope.
            if (new[] { this.ServerId, this.ServerRoleId, this.EnvironmentId, this.ApplicationId, this.ApplicationGroupId, this.DeployableId }.All(i => i == null))
                yield return "Global";
        }

        void IPrivilegesValidator.ValidatePrivileges()
        {
            // Servers, server roles and environments count as infrastructure scope.
            bool hasInfrastructureScope = this.ServerId != null || this.ServerRoleId != null || this.EnvironmentId != null;
            // Applications, application groups and deployables count as application scope.
            bool hasApplicationScope = this.ApplicationId != null || this.ApplicationGroupId != null || this.DeployableId != null;

            // Only application-side ids are set, so the application-level task is checked against
            // the group and application.
            if (!hasInfrastructureScope && hasApplicationScope)
            {
                var applicationId = this.ApplicationId;
                // With only a deployable id, the application is found through the deployable. If
                // the deployable is missing, applicationId stays null and the check runs without
                // one.
                if (applicationId == null && this.DeployableId != null)
                {
                    var deployable = DB.Applications_GetDeployable(this.DeployableId).FirstOrDefault();
                    applicationId = deployable?.Application_Id;
                }
                DemandPrivilege(WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageApplication, this.ApplicationGroupId, applicationId, null, null));
            }
            else if (hasInfrastructureScope && !hasApplicationScope)
            {
                // Only EnvironmentId and ServerId are passed to the check; ServerRoleId is not.
                DemandPrivilege(WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageInfrastructure, null, null, this.EnvironmentId, this.ServerId));
            }
            else
            {
                // Reached both when no id is set (global) and when infrastructure and application
                // ids are mixed; both cases need the system-level task.
                DemandPrivilege(WebUserContext.CanPerformTask(BuildMasterSecuredTask.Variables_ManageSystem, null, null, null, null));
            }
        }

        /// <summary>
        /// Turns a failed privilege check into an HTTP 403, which stops the page from handling the
        /// request.
        /// </summary>
        private static void DemandPrivilege(bool allowed)
        {
            if (!allowed)
                throw new HttpException(403, "You do not have permission to edit variables in this scope.");
        }
    }
}
