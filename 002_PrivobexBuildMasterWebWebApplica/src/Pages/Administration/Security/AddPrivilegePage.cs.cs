/*
 * A modal page that grants or restricts privileges for one or more principals in a user directory.
 * The user picks principals, and a client script started by the summary container fills hidden
 * inputs with the chosen roles, tasks and scopes. On the Add postback, those hidden values are
 * parsed and each principal is resolved against the directory. Privilege rows are then written for
 * each selected role, plus one for an anonymous role that bundles the selected tasks. Finally the
 * user context cache is invalidated and the modal closes.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.Extensibility.UserDirectories;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Security;
using Privobex.Web.Controls.Layout;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.SecurityOperations)]
    [PageTitle("Add Permission")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 480)]
    [CanonicalUrl("/administration/security/privileges/add")]
    internal sealed class AddPrivilegePage : BuildMasterSimplePage
    {
        [QueryStringArgument(IsOptional = true)]
        public bool? Deny { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DirectoryId { get; set; }

        /// <summary>
        /// Carries Deny and DirectoryId as query-string arguments, which bind back to the two
        /// optional properties above when the page loads.
        /// </summary>
        public static string BuildUrl(bool? deny = null, int? directoryId = null)
            => HttpArgumentProvider.BuildUrl<AddPrivilegePage>(Arg(nameof(Deny), deny), Arg(nameof(DirectoryId), directoryId));

        protected override void IncludePageClientResources()
        {
            base.IncludePageClientResources();

            this.IncludeClientResource(PrivobexLibWebCR.select2);
        }
        protected override void CreateChildControls()
        {
            // Only an explicit true switches to restriction mode; null or false keep the "Add
            // Permission" title from the attribute.
            if (this.Deny == true)
                this.Title = "Add Restriction";
            // When the query omits DirectoryId, the configured web directory is used. The same id
            // feeds the picker, the directory lookup and every privilege row, so names resolve in
            // one directory.
            var directoryId = this.DirectoryId ?? BuildMasterConfig.Web.UserDirectoryId;

            var ctlPrincipals = new PrincipalPicker { ID = "ctlPrincipals", AllowMultiple = true, DirectoryId = directoryId };
            // These hidden inputs start empty on the server. Their IDs are passed to the client
            // script through the input arguments, and the Add handler reads back whatever the
            // script stored in them.
            var ctlTasks = new AhHiddenInput { ID = "ctlTasks" };
            var ctlApplicationScope = new AhHiddenInput { ID = "ctlApplicationScope" };
            var ctlEnvironmentScope = new AhHiddenInput { ID = "ctlEnvironmentScope" };
            var ctlFeedScope = new AhHiddenInput { ID = "ctlFeedScope" };
            var allTasks = Privobex.BuildMaster.Data.DB.Security_GetTasks().OrderBy(t => t.Task_Name);
            var allRoles = Privobex.BuildMaster.Data.DB.Security_GetRoles().Roles.OrderBy(r => r.Role_Name);
            var allApplications = ApplicationCache.GetApplications();
            var allApplicationGroups = DB.ApplicationGroups_GetApplicationGroups();
            var allEnvironments = DB.Environments_GetEnvironments();

            // The input arguments are dictionaries keyed by id strings. Roles with null scopeable
            // flags report false, and Feed is always false. Groups are sorted by name and joined
            // to their applications on group id, with each group's application ids ordered by
            // application name. For example, group "Web" containing Zeta (id 7) and Alpha (id 3)
            // yields Applications [3, 7]. Ungrouped applications appear only in the applications
            // dictionary.
            var summaryContainer = new KnockoutContainer(this)
            {
                ID = "ctlSummary",
                EntryPoint = "AddPrivilegePage.Init",
                GetInputArguments = c => new
                {
                    roles = allRoles.ToDictionary(r => r.Role_Id.ToString(), r => new { r.Role_Name, Feed = false, Application_Scopeable_Indicator = ((bool?)r.Application_Scopeable_Indicator) ?? false, Environment_Scopeable_Indicator = ((bool?)r.Environment_Scopeable_Indicator) ?? false }),
                    tasks = allTasks.ToDictionary(t => t.Task_Id.ToString(), t => new { t.Task_Name, Application_Scopeable_Indicator = (bool)t.Application_Scopeable_Indicator, Environment_Scopeable_Indicator = (bool)t.Environment_Scopeable_Indicator, Feed = false }),
                    taskId = ctlTasks.ID,
                    applicationId = ctlApplicationScope.ID,
                    environmentId = ctlEnvironmentScope.ID,
                    feedId = ctlFeedScope.ID,
                    containerId = c.ID,
                    applications = allApplications.OrderBy(a => a.Application_Name).ToDictionary(
                        a => a.Application_Id.ToString(),
                        a => new { Name = a.Application_Name, GroupId = a.ApplicationGroup_Id }
                    ),
                    applicationGroups = allApplicationGroups.OrderBy(g => g.ApplicationGroup_Name).GroupJoin(allApplications, g => (int?)g.ApplicationGroup_Id, a => a.ApplicationGroup_Id, (g, applications) => new { g, applications })
                        .Select(a => new { groups = a, orderedApplications = a.applications.OrderBy(b => b.Application_Name).Select(w => w.Application_Id)})
                        .Select(g => new { g.groups.g, g.orderedApplications })
                        .ToDictionary(g => g.g.ApplicationGroup_Id.ToString(), g => new { Name = g.g.ApplicationGroup_Name, Applications = g.orderedApplications }),
                    environments = allEnvironments.ToDictionary(e => e.Environment_Id.ToString(), e => e.Environment_Name),
                    isDeny = this.Deny == true
                }
            };

            // Stays hidden until an Add click fails the required-field check below.
            var ctlRequiredFields = new InfoBox(InfoBoxType.Error, new P("A principal is required, along with assigned roles and/or tasks.")) { Visible = false };

            var addButton = new PostBackButtonLink { InnerText = "Add" };
            addButton.Click = () =>
            {
                // At least one principal and a non-blank task value are required. Application and
                // environment scope are optional.
                if (!ctlPrincipals.SelectedPrincipals.Any() || string.IsNullOrWhiteSpace(ctlTasks.Value))
                {
                    ctlRequiredFields.Visible = true;
                    return;
                }

                // The task value is a comma-separated list of prefixed tokens. "R4,T12,T15" gives
                // roleIds [4] and taskIds [12, 15], and tokens with any other prefix are dropped.
                // roleIds is not materialized, so it is re-parsed for each principal.
                var tasks = ctlTasks.Value.Split(',');
                var roleIds = tasks.Where(t => t[0] == 'R').Select(t => int.Parse(t.Substring(1)));
                var taskIds = tasks.Where(t => t[0] == 'T').Select(t => int.Parse(t.Substring(1))).ToList();
                int? appId = null, groupId = null;
                // An A prefix scopes to one application and a G prefix to a group. "G2" sets
                // groupId 2 and leaves appId null. Any other value, or null, leaves both null.
                if (ctlApplicationScope.Value?.StartsWith("A") == true)
                    appId = int.Parse(ctlApplicationScope.Value.Substring(1));
                if (ctlApplicationScope.Value?.StartsWith("G") == true)
                    groupId = int.Parse(ctlApplicationScope.Value.Substring(1));
                var envId = AH.ParseInt(ctlEnvironmentScope.Value);
                var feedId = AH.ParseInt(ctlFeedScope.Value);

                var userDirectory = Factory.CreateUserDirectory(directoryId);

                foreach (var principalName in ctlPrincipals.SelectedPrincipals)
                {
                    // Groups are looked up before users, and the result is null if the name
                    // matches neither.
                    var principal = (IUserDirectoryPrincipal)userDirectory.TryGetGroup(principalName) ?? userDirectory.TryGetUser(principalName);

                    // The built-in anonymous, everyone and authenticated principals are matched by
                    // name, ignoring case, and replace any directory result.
                    if (string.Equals(principalName, UserDirectory.AnonymousUser.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.AnonymousUser;
                    if (string.Equals(principalName, UserDirectory.EveryoneGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.EveryoneGroup;
                    if (string.Equals(principalName, UserDirectory.AuthenticatedGroup.Name, StringComparison.OrdinalIgnoreCase))
                        principal = UserDirectory.AuthenticatedGroup;

                    // Anything that is not a user, including a null result for an unknown name, is
                    // recorded as a group.
                    var principalType = principal is IUserDirectoryUser ? "U" : "G";

                    foreach (var roleId in roleIds)
                    {
                        // One row is written per selected role. The last argument is "D" for a
                        // restriction and "G" for a grant, and the principal name is stored as
                        // selected.
                        DB.Security_AddPrivilege(null, directoryId, principalName, principalType, roleId, groupId, appId, envId, this.Deny == true ? "D" : "G");
                    }
                    if (taskIds.Count > 0)
                    {
                        // Tasks are not stored one by one. Their ids are joined, for example
                        // "12,15", to get or create an anonymous role holding exactly those tasks,
                        // and one extra row is written for that role.
                        var anonRoleId = DB.Security_GetOrAddAnonymousRole(string.Join(",", taskIds));
                        DB.Security_AddPrivilege(null, directoryId, principalName, principalType, anonRoleId.Value, groupId, appId, envId, this.Deny == true ? "D" : "G");
                    }
                }
                // Runs once after every principal is processed, so cached user permissions are
                // rebuilt from the new rows.
                WebUserContext.InvalidateCache();
                this.CloseModalWindow();
            };

            // The error box is placed first so a failed check shows above the form.
            this.MainContent.Add(
                ctlRequiredFields,
                new SlimFormField("Principals:", ctlPrincipals),
                new SlimFormField("Task:", ctlTasks),
                new SlimFormField("For application or group:", ctlApplicationScope),
                new SlimFormField("For environment:", ctlEnvironmentScope),
                new SlimFormField("Summary:", summaryContainer),
                new ActionButtonContainer(addButton, new CloseModalButtonLink())
            );
        }

        protected override void AddSideBySideResources()
        {
            // Adds the page-specific script; the summary container names AddPrivilegePage.Init as
            // its entry point.
            this.IncludeClientResource(new JavascriptResource("/pages/administration/security/addprivilegepage.cs.js"));
        }
    }
}
