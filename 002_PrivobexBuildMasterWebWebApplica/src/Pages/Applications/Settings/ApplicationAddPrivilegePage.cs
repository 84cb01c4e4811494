/*
 * Renders a modal form that grants application-scoped roles and tasks to user-directory
 * principals, or denies them when the Deny query argument is true. The page loads the
 * application-scopeable tasks and roles, plus all environments, and passes them to a client-side
 * Knockout entry point together with the IDs of the two hidden inputs that the server reads back
 * on postback. When Add is clicked, the handler parses those inputs and resolves each selected
 * principal against the configured user directory. For each principal it stores one privilege per
 * selected role, plus one privilege for an anonymous role that bundles the selected tasks. It then
 * invalidates the web user cache and closes the modal.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.PageFree;
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Settings
{
    [ApplicationCanonicalUrl("/privileges/add")]
    [PageTitle("Add Permission")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplication)]
    [ModalPage]
    internal sealed class ApplicationAddPrivilegePage : ApplicationSimplePageBase
    {
        /// <summary>
        /// Optional. Null and false both mean grant mode, because every check below compares
        /// against true.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public bool? Deny { get; set; }

        public static string BuildUrl(int applicationId, bool? deny = null)
        {
            return BuildBaseUrl<ApplicationAddPrivilegePage>(applicationId, Arg("Deny", deny));
        }

        protected override void CreateChildControls()
        {
            // Only an explicit true changes the title. Otherwise it stays "Add Permission" from
            // the PageTitle attribute.
            if (this.Deny == true)
            {
                this.Title = "Add Restriction";
            }

            // The same directory id configures the picker, resolves principals on postback and is
            // stored with each privilege, so the names that are picked and the records that are
            // saved refer to one directory.
            var directoryId = Privobex.BuildMaster.BuildMasterConfig.Web.UserDirectoryId;

            var ctlPrincipals = new Privobex.Web.PrincipalPicker
            {
                ID = "ctlPrincipals",
                AllowMultiple = true,
                DirectoryId = directoryId
            };

            // These hidden inputs are filled client-side. The parsing below expects ctlTasks to
            // hold comma-separated keys where an R prefix marks a role id and a T prefix marks a
            // task id, for example "R3,T12".
            var ctlTasks = new AhHiddenInput { ID = "ctlTasks" };
            var ctlEnvironmentScope = new AhHiddenInput { ID = "ctlEnvironmentScope" };

            // These are deferred queries that filter to application-scopeable entries and sort by
            // name. They are enumerated when the container's arguments are built.
            var allTasks = BuildMaster.Data.DB.Security_GetTasks()
                .Where(t => t.Application_Scopeable_Indicator == YNIndicator.Yes)
                .OrderBy(t => t.Task_Name);

            var allRoles = BuildMaster.Data.DB.Security_GetRoles(null).Roles
                .Where(r => r.Application_Scopeable_Indicator == YNIndicator.Yes)
                .OrderBy(r => r.Role_Name);

            var allEnvironments = BuildMaster.Data.DB.Environments_GetEnvironments();

            // The client gets dictionaries keyed by id string, each mapping to a name and a flag
            // for whether environment scoping applies. A role whose environment indicator converts
            // to a null bool? is treated as not environment-specific.
            var ctlSummary = new KnockoutContainer(this)
            {
                ID = "ctlSummary",
                EntryPoint = "ApplicationAddPrivilegePage.Init",
                GetInputArguments = c => new
                {
                    RoleIdsToEnvironmentSpecific = allRoles.ToDictionary(
                        r => r.Role_Id.ToString(),
                        r => new { Name = r.Role_Name, EnvironmentSpecific = ((bool?)r.Environment_Scopeable_Indicator) ?? false }
                    ),
                    TaskIdsToEnvironmentSpecific = allTasks.ToDictionary(
                        t => t.Task_Id.ToString(),
                        t => new { Name = t.Task_Name, EnvironmentSpecific = t.Environment_Scopeable_Indicator == YNIndicator.Yes }
                    ),
                    TasksInputId = ctlTasks.ID,
                    EnvironmentScopeInputId = ctlEnvironmentScope.ID,
                    GroupId = c.ID,
                    Environments = allEnvironments.ToDictionary(e => e.Environment_Id.ToString(), e => e.Environment_Name),
                    IsDenyMode = this.Deny == true,
                    ApplicationName = this.ApplicationInfo.Application_Name
                }
            };

            // This stays hidden until a postback finds no principal or no role/task keys.
            var ctlRequiredFields = new InfoBox(InfoBoxType.Error, new P("A principal is required, along with assigned roles and/or tasks."))
            {
                Visible = false
            };

            var addBtn = new PostBackButtonLink
            {
                InnerText = "Add"
            };
            addBtn.Click = () =>
            {
                // At least one principal and a non-blank key list are required. The environment is
                // optional.
                if (!ctlPrincipals.SelectedPrincipals.Any() || string.IsNullOrWhiteSpace(ctlTasks.Value))
                {
                    ctlRequiredFields.Visible = true;
                    return;
                }

                // For example, "R2,T5,T7" yields roleIds [2] and taskIds [5, 7]. Keys starting
                // with any other letter are ignored.
                var keys = ctlTasks.Value.Split(',');
                // roleIds stays lazy and is re-parsed for each principal. taskIds is materialized
                // because its Count and a string join are used per principal.
                var roleIds = keys.Where(t => t[0] == 'R').Select(t => int.Parse(t.Substring(1)));
                var taskIds = keys.Where(t => t[0] == 'T').Select(t => int.Parse(t.Substring(1))).ToList();
                // The nullable result is passed unchanged to every privilege added below.
                int? environmentId = AH.ParseInt(ctlEnvironmentScope.Value);

                var selectedPrincipals = ctlPrincipals.SelectedPrincipals;
                var udir = Privobex.BuildMaster.Factory.CreateUserDirectory(directoryId);

                foreach (var principalName in selectedPrincipals)
                {
                    // A group with the given name takes precedence over a user with the same name.
                    var principal = udir.TryGetGroup(principalName) ?? (IUserDirectoryPrincipal)udir.TryGetUser(principalName);

                    // The built-in anonymous, everyone and authenticated principals override the
                    // directory lookup, matched case-insensitively.
                    if (string.Equals(principalName, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.AnonymousUser;

                    if (string.Equals(principalName, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.EveryoneGroup;

                    if (string.Equals(principalName, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.AuthenticatedGroup;

                    // Anything that is not a user, including a name that resolved to nothing, is
                    // recorded with type "G".
                    var principalType = principal is IUserDirectoryUser ? "U" : "G";

                    // Each selected role gets its own privilege row for this principal, with type
                    // "D" in deny mode and "G" otherwise.
                    foreach (int r in roleIds)
                        BuildMaster.Data.DB.Security_AddPrivilege(
                            securityPrivilegeId: null,
                            directoryId: directoryId,
                            principalName: principalName,
                            principalType: principalType,
                            roleId: r,
                            applicationGroupId: null,
                            applicationId: this.ApplicationId,
                            environmentId: environmentId,
                            privilegeType: this.Deny == true ? "D" : "G"
                        );

                    // Tasks do not get separate rows. Their ids are joined, for example into
                    // "5,7", and resolved to a single anonymous role id, which one privilege then
                    // references.
                    if (taskIds.Count > 0)
                    {
                        var tmpRoleId = BuildMaster.Data.DB.Security_GetOrAddAnonymousRole(string.Join(",", taskIds), null).Value;
                        BuildMaster.Data.DB.Security_AddPrivilege(
                            securityPrivilegeId: null,
                            directoryId: directoryId,
                            principalName: principalName,
                            principalType: principalType,
                            roleId: tmpRoleId,
                            applicationGroupId: null,
                            applicationId: this.ApplicationId,
                            environmentId: environmentId,
                            privilegeType: this.Deny == true ? "D" : "G"
                        );
                    }
                }

                // The cache is invalidated once, after every principal's rows are written.
                Web.Security.WebUserContext.InvalidateCache();
                this.CloseModalWindow(false);
            };

            this.MainContent.Add(
                ctlRequiredFields,
                new SlimFormField("Principals:", ctlPrincipals),
                new SlimFormField("Task:", ctlTasks),
                new SlimFormField("For environment:", ctlEnvironmentScope),
                new SlimFormField("Summary:", ctlSummary),
                new ActionButtonContainer(
                    addBtn,
                    new CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            base.IncludeClientResource(new JavascriptResource("/pages/applications/settings/applicationaddprivilegepage.cs.js"));
        }
    }
}
