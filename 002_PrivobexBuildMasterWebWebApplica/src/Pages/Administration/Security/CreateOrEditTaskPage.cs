/*
 * Builds a modal page for creating or editing a custom security task, which is stored as a role
 * with a name, a description and a set of checked task IDs. When RoleId is present, the role is
 * loaded first and its values and task checkboxes are filled in before the page is laid out.
 * GroupedTaskCheckBoxList reads every task from the database, turns each underscore-split task
 * name into a heading and a readable label, and groups the checkboxes under those headings. The
 * save button writes the role back with the checked IDs as a comma-separated list, then closes the
 * modal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using static Privobex.PrivobexLib.Util;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security
{
    [SecuredTaskRequired(BuildMasterSecuredTask.ManagePrivileges)]
    [PageTitle("Create Custom Task")]
    [CanonicalUrl("/administration/security/customize-tasks/edit")]
    [ModalPage(MinimumWidth = 850, MinimumHeight = 600)]
    internal sealed class CreateOrEditTaskPage : BuildMasterSimplePage
    {
        /// <summary>
        /// Passing a null roleId gives the create form, and passing an ID opens that role for
        /// editing.
        /// </summary>
        public static string BuildUrl(int? roleId = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateOrEditTaskPage>(
                SimplePageBase.Arg("RoleId", roleId)
            );
        }

        [QueryStringArgument(IsOptional = true)]
        public int? RoleId { get; set; }

        protected override void CreateChildControls()
        {
            var txtRoleName = new AhTextInput
            {
                Required = true,
                MaxLength = 50,
                IsIdRequired = true
            };

            var txtRoleDesc = new AhTextArea();

            var ctlTasks = new GroupedTaskCheckBoxList();

            // Loading must happen before the title line below, because the edit title is built
            // from the name read here.
            if (this.RoleId.HasValue)
            {
                var role = DB.Security_GetRole(this.RoleId);

                // Single() throws unless the lookup returns exactly one role row.
                txtRoleName.Value = role.Roles.Single().Role_Name;
                txtRoleDesc.Value = role.Roles.Single().Role_Description;

                // This works only after the GroupedTaskCheckBoxList constructor has built every
                // checkbox, because SelectTasks only checks boxes that already exist.
                ctlTasks.SelectTasks(role.RoleTasks_Extended.Select(t => t.Task_Id));
            }

            this.Title = this.RoleId.HasValue ? "Edit " + txtRoleName.Value + " Task" : "Create New Task";

            // These names are handed to the client script, which shows the built-in notice when
            // the typed name matches one of them.
            var builtIns = new [] { "Administer", "Coordinate Releases", "Manage Application", "View Application", "Deploy to Environment" };
            var ctlBuiltInInfobox = new InfoBox(InfoBoxType.Information, new B(), " is a built-in task. You can modify it, but note that future updates may change your ", "description or add additional attributes as features are added; so, as always, make sure to read the ", "upgrade notes before upgrading.") { IsIdRequired = true };

            var ctlNotAppScopable = new InfoBox(
                InfoBoxType.Information,
                "FYI: this task cannot be applied to a specific application because one of the checked attributes is not applicable at the application level."
            )
            {
                IsIdRequired = true
            };
            var ctlNotEnvScopable = new InfoBox(
                InfoBoxType.Information,
                "FYI: this task cannot be applied to a specific environment because one of the checked attributes is not applicable at the environment level."
            )
            {
                IsIdRequired = true
            };
            var ctlNotFeedScopable = new InfoBox(
                InfoBoxType.Information,
                "FYI: this task cannot be applied to a specific feed because one of the checked attributes is not applicable at the feed level."
            )
            {
                IsIdRequired = true
            };

            // The infoboxes and the name box set IsIdRequired, and their IDs are what
            // CreateOrEditTaskPage.Init receives to find them on the client.
            this.HeadContent.Add(new RenderJQueryDocReadyDelegator(w => 
            {
                w.Write("CreateOrEditTaskPage.Init(");
                JavaScript.WriteJson(w, new
                {
                    nameTextBoxId = txtRoleName.ID,
                    builtInInfoBoxId = ctlBuiltInInfobox.ID,
                    builtInInfoBoxTaskNames = builtIns,
                    notApplicationScopableNotice = ctlNotAppScopable.ID,
                    notEnvironmentScopableNotice = ctlNotEnvScopable.ID,
                    notFeedScopableNotice = ctlNotFeedScopable.ID
                });
                w.Write(");");
            }));

            this.MainContent.Add(
                ctlBuiltInInfobox,
                new SlimFormField("Name:", txtRoleName),
                new SlimFormField("Description:", txtRoleDesc),
                ctlTasks,
                ctlNotFeedScopable,
                ctlNotEnvScopable,
                ctlNotAppScopable,
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        this.RoleId.HasValue ? "Save Task" : "Create Task",
                        () =>
                        {
                            // If validation fails, nothing is saved and the modal stays open so
                            // the errors remain visible.
                            if (!this.IsValid)
                                return;

                            // A null RoleId goes down the create path. An ID updates that role
                            // with the current checkbox selection.
                            DB.Security_CreateOrUpdateRole(
                                this.RoleId,
                                txtRoleName.Value,
                                txtRoleDesc.Value,
                                ctlTasks.SelectedItemsCsv
                            );

                            // The cache is invalidated only after the write, so data cached after
                            // this point reflects the new task definition.
                            UserContext.InvalidateCache();
                            this.CloseModalWindow();
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }

        protected override void AddSideBySideResources()
        {
            this.IncludeClientResource(new StylesheetResource("/pages/administration/security/createoredittaskpage.cs.css"));
            this.IncludeClientResource(new JavascriptResource("/pages/administration/security/createoredittaskpage.cs.js"));
        }
        /// <summary>
        /// Each checkbox is keyed to its TaskInfo so that both the CSV output and SelectTasks can
        /// map a checkbox back to its task ID.
        /// </summary>
        private sealed class GroupedTaskCheckBoxList : Div
        {
            private Dictionary<AhCheckboxInput, TaskInfo> taskCheckBoxes = new Dictionary<AhCheckboxInput, TaskInfo>();

            public GroupedTaskCheckBoxList()
            {
                base.Class = "role-task-container BuildMaster";

                var tasks = DB.Security_GetTasks()
                    .OrderBy(t => t.Task_Name)
                    .Select(t => new TaskInfo(t));

                // A new group div starts whenever a task's heading differs from the previous
                // task's. On the first task, lastHeading is null, so ctlDiv is always created
                // before it is used.
                string lastHeading = null;
                Div ctlDiv = null;

                foreach (var task in tasks)
                {
                    if (lastHeading != task.Heading)
                    {
                        ctlDiv = new Div { Class = "task-list" };
                        ctlDiv.Controls.Add(new H2(task.Heading));
                        this.Controls.Add(ctlDiv);
                    }
                    lastHeading = task.Heading;

                    var checkBox = new AhCheckboxInput { LabelText = task.Name };

                    // The three scope flags are mutually exclusive (application only, environment
                    // only, or both), so each checkbox gets at most one data attribute and one
                    // label class for the client script and stylesheet.
                    if (task.AppOnlyScopable)
                    {
                        checkBox.Attributes.Add("data-application-scopable", "true");
                        checkBox.LabelAttributes.Add("class", "application-scopable");
                    }
                    if (task.EnvOnlyScopable)
                    {
                        checkBox.Attributes.Add("data-environment-scopable", "true");
                        checkBox.LabelAttributes.Add("class", "environment-scopable");
                    }
                    if (task.AppEnvScopable)
                    {
                        checkBox.Attributes.Add("data-application-environment-scopable", "true");
                        checkBox.LabelAttributes.Add("class", "application-environment-scopable");
                    }

                    this.taskCheckBoxes.Add(checkBox, task);

                    ctlDiv.Controls.Add(checkBox);
                }
            }

            /// <summary>
            /// This returns the IDs of the checked tasks joined by commas; for example, checked IDs
            /// 3 and 7 give "3,7", and no checks give an empty string.
            /// </summary>
            public string SelectedItemsCsv
            {
                get
                {
                    return string.Join(",",
                        this.taskCheckBoxes.Where(p => p.Key.Checked).Select(p => p.Value.Id.ToString())
                    );
                }
            }

            /// <summary>
            /// Every checkbox is compared against every ID, and IDs that match no task are ignored.
            /// Boxes are only ever set to checked, never cleared.
            /// </summary>
            public void SelectTasks(IEnumerable<int> taskIds)
            {
                foreach (var item in this.taskCheckBoxes)
                {
                    foreach (int taskId in taskIds)
                    {
                        if (item.Value.Id == taskId)
                            item.Key.Checked = true;
                    }
                }
            }
            private struct TaskInfo
            {
                public string Heading;
                public string Name;

                private Tasks task;

                public TaskInfo(Tasks task)
                {
                    this.task = task;

                    // The name is split at its first underscore only, so "Admin_ManageBuildMaster"
                    // gives "Admin" and "ManageBuildMaster". A name with no underscore has no
                    // words[1], and the constructor throws.
                    var words = task.Task_Name.Split(new[] { '_' }, 2);

                    this.Heading = FormatHeading(words[0]);
                    this.Name = FormatPascalCaseWithReplacements(words[1]);
                }

                public int Id => this.task.Task_Id;
                public bool AppOnlyScopable => this.task.Application_Scopeable_Indicator && !this.task.Environment_Scopeable_Indicator;
                public bool EnvOnlyScopable => this.task.Environment_Scopeable_Indicator && !this.task.Application_Scopeable_Indicator;
                public bool AppEnvScopable => this.task.Application_Scopeable_Indicator && this.task.Environment_Scopeable_Indicator;

                /// <summary>
                /// "Admin" is expanded before the spacing pass. For example, "Admin" becomes
                /// "Administration", which has no inner capitals, so it is left as is.
                /// </summary>
                private static string FormatHeading(string value)
                {
                    return FormatPascalCaseWithReplacements(value.Replace("Admin", "Administration"));
                }
                /// <summary>
                /// The regex puts a space before each capital that is not at the start of a word,
                /// so "ManageBuildMaster" becomes "Manage Build Master". The replacements then
                /// rejoin it to "Manage BuildMaster", and they also turn "Re Execute" into
                /// "Re-Execute" and lowercase a standalone "Or".
                /// </summary>
                private static string FormatPascalCaseWithReplacements(string value)
                {
                    return Regex.Replace(value, @"(\B[A-Z])", " $1")
                        .Replace("Re ", "Re-")
                        .Replace("Build Master", "BuildMaster")
                        .Replace("Pro Get", "ProGet")
                        .Replace(" Or ", " or ");
                }
            }
        }
    }
}
