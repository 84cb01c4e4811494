/*
 * Provides a modal form to create or edit one deployable of an application: its name, the other
 * deployables of the same application it depends on, and its name=value variables. With no
 * DeployableId the form creates a new deployable. With a DeployableId it loads that deployable and
 * closes at once if the ID is unknown or belongs to another application. On save, the deployable
 * is written first, and the ID that returns is then used for the dependency list and for syncing
 * variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.Layout;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications.Deployables
{
    [ModalPage]
    [CanonicalUrl("/deployables/edit")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationDeployables)]
    [PageTitle("Edit Deployable")]
    internal sealed class EditDeployablePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        [IdQueryStringArgument]
        public ApplicationId ApplicationId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? DeployableId { get; set; }

        int? ISecuredByApplicationShim.ApplicationId => this.ApplicationId;

        public static string BuildUrl(ApplicationId applicationId, int? deployableId)
        {
            return HttpArgumentProvider.BuildUrl<EditDeployablePage>(Arg(nameof(ApplicationId), applicationId),Arg(nameof(DeployableId),deployableId));
        }

        protected override void CreateChildControls()
        {
            var applicationDeployables = DB.Applications_GetDeployables(applicationId: this.ApplicationId);
            var deployable = applicationDeployables.FirstOrDefault(d => d.Deployable_Id == this.DeployableId);
            // A new deployable has no variables yet, so an empty collection avoids a scope query
            // and keeps the save loop's lookups and deletions working on nothing.
            var variables = this.DeployableId == null ? [] : DB.Variables_GetVariablesForScope(deployableId: this.DeployableId);

            // Closes the modal when the ID is not among this application's deployables, or when
            // the match belongs to a different application than the one in the URL.
            if ((this.DeployableId != null && deployable == null) || (deployable != null && deployable.Application_Id != this.ApplicationId))
            {
                this.CloseModalWindow();
                return;
            }

            var txtDeployableName = new AhTextInput()
            {
                Required = true,
                MaxLength = 50,
                Value = deployable?.Deployable_Name
            };

            // The tag choices are every other deployable of the same application, leaving out the
            // deployable being edited so it cannot be chosen as its own dependency.
            var ctlDependencies = new TagTextBox2(applicationDeployables.Where(d => d.Deployable_Id != this.DeployableId).Select(d => d.Deployable_Name));

            if (deployable != null)
            {
                // Existing dependencies are stored as IDs, so each one is turned back into a name
                // from the application's list in order to preselect the tag.
                foreach (var dependency in DB.Applications_GetDeployableDependencies(applicationId: deployable.Application_Id, deployableId: this.DeployableId))
                {
                    ctlDependencies.SelectedTags.Add(applicationDeployables.FirstOrDefault(d => d.Deployable_Id == dependency.DependsOn_Deployable_Id).Deployable_Name);
                }
            }

            var txtVariables = new AhTextArea
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, variables.Select(v => v.Variable_Name + "=" + PrivobexLib.UTF8Encoding.GetString(v.Variable_Value)))
            };

            var btnSaveApplication = new PostBackButtonLink
            (
                "Save Deployable",
                () =>
                {
                    // The returned ID replaces DeployableId, so on a create the new deployable's
                    // ID is what the dependency and variable calls below use.
                    this.DeployableId = DB.Applications_CreateOrUpdateDeployable
                    (
                        applicationId: this.ApplicationId,
                        deployableName: txtDeployableName.Value,
                        deployableId: this.DeployableId
                    );

                    // Selected tag names are mapped back to IDs and passed as one comma-separated
                    // string, e.g. tags for IDs 3 and 7 become "3,7".
                    DB.Applications_SetDeployableDependencies(this.DeployableId, string.Join(",", applicationDeployables.Where(d => ctlDependencies.SelectedTags.Contains(d.Deployable_Name)).Select(d => d.Deployable_Id.ToString())));

                    // Collects the names kept on this save; it ignores case so that matching stays
                    // consistent with the existing-variable lookup.
                    var newVariables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Splitting only on '\n' can leave a trailing '\r' on Windows line endings;
                    // the Trim calls below remove it.
                    foreach (var line in txtVariables.Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var parts = line.Split(new[] { '=' }, 2);
                        // Lines without an '=' are silently skipped; only the first '=' separates
                        // name from value, e.g. "a=b=c" sets "a" to "b=c".
                        if (parts.Length == 2)
                        {
                            // A leading '$' is dropped, so "$port = 80" and "port=80" both store a
                            // variable named "port" with value "80".
                            parts[0] = parts[0].Trim().TrimStart('$');
                            parts[1] = parts[1].Trim();
                            newVariables.Add(parts[0]);

                            // Matching an existing variable regardless of case updates it in place
                            // rather than creating a duplicate that differs only in case.
                            var existingVar = variables.FirstOrDefault(v => v.Variable_Name.Equals(parts[0], StringComparison.OrdinalIgnoreCase));

                            DB.Variables_CreateOrUpdateVariable(
                                variableName: parts[0],
                                variableFunction: "S",
                                variableValue: PrivobexLib.UTF8Encoding.GetBytes(parts[1]),
                                deployableId: this.DeployableId,
                                variableId: existingVar?.Variable_Id
                            );
                        }
                    }

                    // Stored variables whose names no longer appear in the text are deleted, so
                    // clearing the text box removes every variable of the deployable.
                    foreach (var v in variables.Where(v => !newVariables.Contains(v.Variable_Name)))
                        DB.Variables_DeleteVariable(v.Variable_Id);

                    this.CloseModalWindow();
                }
            );

            this.MainContent.Add
            (
                new SlimFormField("Deployable name:", txtDeployableName),
                new SlimFormField("Dependencies:", ctlDependencies),
                new SlimFormField("Variables:", txtVariables) { HelpText = "Enter one per line, \"myVariable=Value\"" },
                new ActionButtonContainer(btnSaveApplication, new CloseModalButtonLink())
            );
        }
    }
}
