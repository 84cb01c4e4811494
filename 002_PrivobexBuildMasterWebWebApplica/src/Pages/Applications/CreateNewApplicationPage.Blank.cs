/*
 * Serves two parts of the application creation flow. An AJAX method renders the template packages
 * from the Templates package source into the response as HTML, with one block per package linking
 * to the create-from-template page. A nested modal page creates an application without a template.
 * It then clears the application and user caches and sends the user to the new application's
 * overview.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Applications
{
    // The parts of the page that the template list and the "Blank Application" block name.
    partial class CreateNewApplicationPage
    {
        /// <summary>
        /// Writes a block for each template package in the Templates package source; each opens
        /// the page that creates an application from it.
        /// </summary>
        [Privobex.Web.Handlers.AjaxMethod]
        private static async Task GetTemplates(HttpContext context)
        {
            var client = await ProGetClient.TryCreateTemplatesSourceAsync();
            // A missing package source is treated like a source with no packages, so both cases
            // show the same message.
            var packages = client == null ? new Privobex.UPack.Net.RemoteUniversalPackage[0] : (await client.UpackFeed.SearchPackagesAsync(null)).ToArray();

            var container = new TitledContainer("Application Templates");
            if (packages.Length == 0)
            {
                container.Controls.Add(new P("There are no application templates in the Templates package source."));
            }
            else
            {
                var blocks = new Div { Class = "template-container" };
                // Sorting is by full name ignoring case: for example, "alpha" sorts before "Beta",
                // which a case-sensitive ordinal sort would reverse.
                foreach (var p in packages.OrderBy(p => p.FullName.ToString(), StringComparer.OrdinalIgnoreCase))
                {
                    // The arguments are the package's short name, then its full name with version,
                    // then a URL built from the same name and version.
                    blocks.Controls.Add(new ApplicationTemplateBlock(
                        p.FullName.Name,
                        p.FullName.ToString() + " v" + p.Version,
                        CreateApplcationFromTemplatePage.BuildUrl(p.FullName.ToString(), p.Version.ToString(), p.FullName.Name, false),
                        iconUrl: "/resources/images/layout/logo.svg"
                    ));
                }
                container.Controls.Add(blocks);
            }

            // The AJAX response body is the rendered HTML of the container alone.
            context.Response.Write(AhControls.RenderToString(container));
        }

        /// <summary>Makes an application with no template: a name, a group and a raft.</summary>
        [ModalPage]
        [CanonicalUrl("/administration/applications/create/blank")]
        [PageTitle("Create Blank Application")]
        [SecuredTaskRequired(BuildMasterSecuredTask.ManageApplicationsAndGroups)]
        private sealed class CreateBlankApplicationPage : BuildMasterSimplePage
        {
            public static string BuildUrl() => HttpArgumentProvider.BuildUrl<CreateBlankApplicationPage>();

            protected override void CreateChildControls()
            {
                // Uniqueness is checked against the application cache. The check uses the value as
                // typed, before the trim applied when saving.
                var txtApplicationName = new AhTextInput
                {
                    Required = true,
                    MaxLength = 50,
                    ServerValidate = val => ApplicationCache.GetApplication(val) == null
                        ? new ValidationResults(true) : new ValidationResults(false, "The application \"" + val + "\" already exists.")
                };
                var ddlApplicationGroup = new ApplicationGroupPicker();
                // Each raft's name serves as both its text and its value.
                var ddlRafts = new Select(DB.Rafts_GetRafts().Select(r => new Option(r.Raft_Name, r.Raft_Name)));

                this.MainContent.Add(
                    new SlimFormField("Application name:", txtApplicationName),
                    new SlimFormField("Application group:", ddlApplicationGroup),
                    new SlimFormField("Raft:", ddlRafts) { Visible = ddlRafts.Items.Count > 1 },
                    new ActionButtonContainer(
                        new PostBackButtonLink
                        {
                            InnerText = "Create Application",
                            Click = () =>
                            {
                                // Stops on any failed validator, including the duplicate-name
                                // check above.
                                if (!this.IsValid)
                                    return;

                                var userName = this.User.UserInfo?.Name;
                                // The user name, possibly null, is passed twice, each time
                                // followed by the current UTC time. An empty raft selection
                                // becomes null through AH.NullIf, and the configuration is a
                                // default ApplicationConfiguration serialized to XML.
                                var applicationId = DB.Applications_CreateApplication(
                                    txtApplicationName.Value.Trim(),
                                    null,
                                    null,
                                    ddlApplicationGroup.GetOrCreateApplicationGroup(),
                                    userName,
                                    DateTime.UtcNow,
                                    userName,
                                    DateTime.UtcNow,
                                    null,
                                    Persistence.SerializeToPersistedObjectXml(new ApplicationConfiguration()),
                                    AH.NullIf(ddlRafts.SelectedValue, string.Empty),
                                    null
                                ).Value;

                                // Both caches are cleared so later lookups, including the overview
                                // page the modal opens, see the new application.
                                ApplicationCache.Invalidate();
                                UserContext.InvalidateCache();
                                this.CloseModalWindow(ApplicationOverviewPage.BuildUrl(applicationId));
                            }
                        },
                        new CloseModalButtonLink()
                    )
                );
            }
        }
    }
}
