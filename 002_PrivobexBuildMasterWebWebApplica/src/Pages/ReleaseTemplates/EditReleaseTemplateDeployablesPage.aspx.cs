/*
 * Modal editor for the deprecated deployables settings of a release template. It works on
 * WorkingTemplate, which comes from ReleaseTemplateEditorPageBase. The dropdown is prefilled with
 * the template's DefaultDeployableOption. The text area gets one "Name" or "Name=Release" line per
 * deployable. On save, the deployable list is always cleared and then rebuilt from the text, but
 * only when "Specify versions..." is chosen; the result goes to SaveWorkingTemplateAndClose. The
 * text area is visible only while that option is selected.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.ReleaseTemplates
{
    [ModalPage]
    [CanonicalUrl("/release-templates/edit/deployables")]
    [PageTitle("Edit Release Template Deployables")]
    [SecuredTaskRequired(Privobex.Security.BuildMasterSecuredTask.ManageReleaseTemplates)]
    internal sealed class EditReleaseTemplateDeployablesPage : ReleaseTemplateEditorPageBase
    {
        /// <summary>
        /// The URL carries the application id and puts the template's raft item id under the
        /// "TemplateId" argument.
        /// </summary>
        public static string BuildUrl(ApplicationId applicationId, RaftItemId templateId)
        {
            return BuildMasterSimplePage.BuildUrlBase<EditReleaseTemplateDeployablesPage>(applicationId, Arg("TemplateId", templateId));
        }

        protected override void CreateChildControls()
        {
            // If no working template could be loaded, the modal closes instead of rendering an
            // empty editor.
            if (this.WorkingTemplate == null)
            {
                this.CloseModalWindow();
                return;
            }

            var ddlDefaultDeployables = new SelectList(
                new SelectListItem("From previous release", DefaultDeployableOption.FromPreviousRelease.ToString()),
                new SelectListItem("From previous release with same template", DefaultDeployableOption.FromPreviousReleaseSameTemplate.ToString()),
                new SelectListItem("Specify versions...", DefaultDeployableOption.Specific.ToString())
            );

            // This works only because each option value is the enum member's ToString(), the same
            // text used here.
            ddlDefaultDeployables.SelectedValue = this.WorkingTemplate.DefaultDeployableOption.ToString();

            // A null or empty release number gives just "=", which NullIf drops. So {Web, "4.3.2"}
            // shows as "Web=4.3.2", while {Web, null} shows as "Web".
            var txtSpecificVersions = new AhTextArea()
            {
                Rows = 5,
                Value = string.Join(Environment.NewLine, this.WorkingTemplate.Deployables.Select(d => d.Name + AH.NullIf("=" + d.ReferencedReleaseNumber, "=")))
            };

            var btnSave = new PostBackButtonLink(
                "Save Details",
                () =>
                {
                    // Parses the posted option value back into the enum; the value is always one
                    // of the three ToString() strings listed above.
                    this.WorkingTemplate.DefaultDeployableOption = (DefaultDeployableOption)Enum.Parse(typeof(DefaultDeployableOption), ddlDefaultDeployables.SelectedValue);

                    // Clearing happens for every option, so switching away from "Specify
                    // versions..." discards any deployables listed before.
                    this.WorkingTemplate.Deployables.Clear();
                    if (this.WorkingTemplate.DefaultDeployableOption == DefaultDeployableOption.Specific)
                    {
                        // Splitting on both '\r' and '\n' handles Windows line endings and drops
                        // blank lines.
                        foreach (var line in txtSpecificVersions.Value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Lines with more than one "=", such as "A=1=2", are skipped silently.
                            var pair = line.Split('=');
                            if (pair.Length > 2)
                                continue;

                            pair[0] = pair[0].Trim();
                            // Duplicate names are compared without regard to case, and the first
                            // one wins. With "web=1" followed by "Web=2", only "web" with release
                            // 1 is kept.
                            if (!this.WorkingTemplate.Deployables.Any(d => string.Equals(d.Name, pair[0], StringComparison.OrdinalIgnoreCase)))
                            {
                                this.WorkingTemplate.Deployables.Add(
                                    new ReleaseDeployableTemplate
                                    {
                                        Name = pair[0],
                                        ReferencedReleaseNumber = pair.Length == 2 ? pair[1].Trim() : null
                                    }
                                );
                            }
                        }
                    }

                    this.SaveWorkingTemplateAndClose();
                }
            );

            this.MainContent.Add(
                InfoBox.Warning("Deployables have been deprecated in BuildMaster v7, and may be removed in a future version. See the ", PrivobexDocsLink.Deployables("Deployables Documentation"), " to learn more."),
                new SlimFormField("Name:", this.TemplateId.ItemName),
                new SlimFormField("Default deployables:", ddlDefaultDeployables),
                new Hideable(
                    new SlimFormField("Deployables (one per line):", txtSpecificVersions) { HelpText = "You can specify a specific version with an \"=\", like MyDeployable=4.3.2" }
                )
                {
                    // Client-side toggle: the versions box is shown only while the dropdown value
                    // equals the Specific option string.
                    Hideable.ShowIf(ddlDefaultDeployables, DefaultDeployableOption.Specific.ToString())
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            );
        }
    }
}
