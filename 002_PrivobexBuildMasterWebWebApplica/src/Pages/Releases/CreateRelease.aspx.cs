/*
 * Builds the modal form for creating a release in an application, optionally guided by a release
 * template named in the query string. On first render it loads the template, the application's
 * deployables and the latest release, derives a suggested next release number, and pre-selects
 * deployables according to the template's default option. The create button's postback handler
 * gathers the form values, maps the chosen deployable names back to ids and calls the release API.
 * It then either redirects to a local return URL or closes the modal pointing at the new release's
 * overview. A separate notice warns when the application already has an active release and links
 * to creating a build for it.
 */
using System.Linq;
using Privobex.BuildMaster.API;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Variables;
using Privobex.BuildMaster.Web.WebApplication.Pages.Builds;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Releases
{
    [CanonicalUrl("/releases/create")]
    [SecuredTaskRequired(BuildMasterSecuredTask.Releases_CreateRelease)]
    [ModalPage(MinimumHeight = 500, MinimumWidth = 750)]
    [PageTitle("Create New Release")]
    internal sealed class CreateReleasePage : BuildMasterSimplePage, ISecuredByApplicationShim
    {
        /// <summary>
        /// All three query arguments are optional; BuildUrl leaves ReleaseTemplateId and ReturnUrl
        /// null unless they are given.
        /// </summary>
        [IdQueryStringArgument(IsOptional = true)]
        public ApplicationId ApplicationId { get; set; }
        [RaftItemIdQueryStringArgument(IsOptional = true)]
        public RaftItemId ReleaseTemplateId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string ReturnUrl { get; set; }

        /// <summary>
        /// Explicit interface member, so the id is visible as an int? only when the page is used
        /// through ISecuredByApplicationShim.
        /// </summary>
        int? ISecuredByApplicationShim.ApplicationId => (int?)this.ApplicationId;

        public static string BuildUrl(ApplicationId applicationId, RaftItemId releaseTemplateId = null, string returnUrl = null)
        {
            return HttpArgumentProvider.BuildUrl<CreateReleasePage>(
                Arg("ApplicationId", applicationId),
                Arg("ReleaseTemplateId", releaseTemplateId),
                Arg("ReturnUrl", returnUrl)
            );
        }

        protected override void CreateChildControls()
        {
            // templateName is null when no template id is given, and is then passed unchanged to
            // the last-release lookup.
            var templateName = this.ReleaseTemplateId?.ToAppRelativeId(this.ApplicationId);
            var template = this.ReleaseTemplateId == null ? null : ReleaseTemplate.LoadFromRaft(this.ReleaseTemplateId).ReleaseTemplate;

            var app = ApplicationCache.GetApplication(this.ApplicationId);
            var deployables = DB.Applications_GetDeployables(this.ApplicationId);
            // lastRelease is the first row of the release lookup keyed by templateName; it seeds
            // both the suggested release number and, for most template options, the default
            // deployables.
            var lastRelease = DB.Releases_GetReleasesSlim(this.ApplicationId, null, 1, templateName).FirstOrDefault();

            // When no earlier release exists, a null number goes into GetNextReleaseNumber along
            // with the application's numbering scheme; the result only pre-fills the required,
            // still editable number box.
            var nextReleaseNumber = API.Releases.GetNextReleaseNumber(lastRelease?.Release_Number, app.ReleaseNumber_Scheme_Name);
            
            // Looked up only to drive the active-release notice and its Create Build link.
            var activeRelease = DB.Releases_GetReleasesSlim(this.ApplicationId, "Active", 1, null).FirstOrDefault();

            var txtReleaseNumber = new AhTextInput
            {
                Value = nextReleaseNumber,
                Required = true
            };

            var txtReleaseName = new AhTextInput
            {
                Placeholder = "Use release number"
            };

            // The template's pipeline is parsed into an item id for the picker's initial choice;
            // with no template, template?.Pipeline is null.
            var txtPipeline = new PipelinePicker(this.ApplicationId, RaftItemId.TryParse(RaftItemType.Pipeline, this.ApplicationId, template?.Pipeline));
            // Variable prompts exist only with a template; the null control is still added to the
            // page and is read through ?. on postback.
            var ctlVariables = template == null ? null : new VariablePrompts(template.GetReleaseVariables(), new VariableTemplateContext(this.ApplicationId.Id));

            var ctlDeployables = new TagTextBox2(deployables.Select(d => d.Deployable_Name));
            // Pre-selection needs both a template and at least one deployable in the application;
            // otherwise nothing starts selected.
            if (template != null && ctlDeployables.Tags.Count > 0)
            {
                // Specific adds the template's listed names verbatim; any name that matches no
                // deployable of the application is dropped on postback by the lookup below.
                if (template.DefaultDeployableOption == DefaultDeployableOption.Specific)
                {
                    foreach (var item in template.Deployables)
                    {
                        ctlDeployables.SelectedTags.Add(item.Name);
                    }
                }
                else
                {
                    // FromPreviousRelease copies from the latest release of the application with a
                    // null template name argument, while every other option copies from
                    // lastRelease, which was looked up by the template's name.
                    var source = template.DefaultDeployableOption == DefaultDeployableOption.FromPreviousRelease
                        ? DB.Releases_GetReleasesSlim(this.ApplicationId, null, 1, null).FirstOrDefault()
                        : lastRelease;
                    // No earlier release means no deployables are pre-selected.
                    if (source != null)
                    {
                        foreach (var deployable in DB.Releases_GetReleaseDeployables(null, source.Release_Id))
                        {
                            ctlDeployables.SelectedTags.Add(deployable.Deployable_Name);
                        }
                    }
                }
            }

            var btnCreate = new PostBackButtonLink("Create Release", () =>
            {
                var applicationId = this.ApplicationId.Id;
                // Falls back to the template's pipeline when the picker gives no value; with no
                // template, the fallback is null.
                var pipeline = AH.CoalesceString(txtPipeline.SelectedValue, template?.Pipeline);
                var releaseNumber = txtReleaseNumber.Value.Trim();
                // Trim is called on both values, so each box's Value must be non-null by the time
                // this handler runs.
                var releaseName = txtReleaseName.Value.Trim();

                // Each selected tag is matched to the deployable with exactly that name, and
                // unmatched tags are skipped; the query is deferred, so it only runs when it is
                // enumerated.
                var rDeployables = from s in ctlDeployables.SelectedTags
                                   let d = deployables.FirstOrDefault(d2 => d2.Deployable_Name == s)
                                   where d != null
                                   select new ReleaseDeployable(d.Deployable_Id, null, null);
                var deploymentVariables = ctlVariables?.GetVariableValues();
                var formTemplate = template;

                // The returned value is used only to re-read the release, whose Release_Id builds
                // the overview URL.
                var createdRelease = API.Releases.CreateRelease(applicationId, pipeline, releaseNumber, releaseName, null, rDeployables, deploymentVariables, formTemplate);

                var release = DB.Releases_GetReleaseSlim(this.ApplicationId, createdRelease);

                // Only a local return URL is followed, and when present it takes precedence over
                // closing the modal.
                if (WUtil.IsLocalUrl(this.ReturnUrl))
                {
                    this.RedirectAndCompleteRequest(this.ReturnUrl);
                    return;
                }

                // Closes the modal and hands it the new release's overview URL.
                this.CloseModalWindow(ReleaseOverviewPage.BuildUrl(this.ApplicationId, release.Release_Id));
            });

            // With RestrictOverridePipeline set, the template's pipeline is shown read-only and
            // the picker is hidden; in every other case, including no template, the picker is
            // shown.
            this.MainContent
                .Add(
                    new InfoBox(
                        InfoBoxType.Information,
                        new P(
                            $"There is already an active release ({activeRelease?.Release_Name}) for this application. To create a ",
                            "build for that release, visit the ",
                            new A(CreateBuildPage.BuildUrl(this.ApplicationId.Id, activeRelease?.Release_Number), "Create Build"),
                            " page."
                        )
                    )
                    {
                        // The notice is built even when there is no active release, so the ?.
                        // accesses keep its text and link from failing while it is hidden.
                        Visible = activeRelease != null
                    },
                    template == null ?
                        new SlimFormField("Template name:", new I("no template")) :
                        new SimplePageControl(
                            new SlimFormField("Template name:", templateName),
                            new SlimFormField("Description:", template.Description)
                            {
                                Visible = !string.IsNullOrEmpty(template.Description)
                            },
                            new SlimFormField("Pipeline:", new PipelineHyperlink(this.ApplicationId, template.Pipeline))
                            {
                                Visible = template.RestrictOverridePipeline
                            }
                        ),
                    new SlimFormField("Pipeline:", txtPipeline)
                    {
                        Visible = template?.RestrictOverridePipeline != true
                    },
                    new SlimFormField("Release number:", txtReleaseNumber),
                    new SlimFormField("Release name:", txtReleaseName)
                    {
                        HelpText = "A release name is optional and if entered, it will replace all instances of the Release Number in the UI."
                    },
                    new SlimFormField("Deployables:", ctlDeployables)
                    {
                        Visible = ctlDeployables.Tags.Count > 0
                    },
                    ctlVariables,
                    new ActionButtonContainer(
                        new LeftAlignedButtonContainer(new ButtonLink(SelectReleaseTemplatePage.BuildUrl(this.ApplicationId, true), "Change Template...")
                        {
                            Color = ButtonColor.Blue,
                            Solid = false
                        }),
                        btnCreate,
                        new CloseModalButtonLink()
                    )
                );
        }
    }
}
