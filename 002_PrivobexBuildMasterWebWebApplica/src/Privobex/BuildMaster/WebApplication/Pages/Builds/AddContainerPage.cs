/*
 * Modal page that manually attaches a container image to an existing build. It loads the build
 * from BuildId and closes itself unless the user may modify build packages for that build's
 * application. When no container sources exist, it shows an error that links to secure resources
 * and stops there. Otherwise it shows a form for source, repository, tag and digest. The submit
 * handler creates the container record and closes the modal, or on failure shows the exception
 * message in an error box.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.WebApplication.Pages.Builds
{
    [ModalPage]
    [CanonicalUrl("/builds/add-container")]
    [PageTitle("Attach Container")]
    internal sealed class AddContainerPage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Produces a URL that carries the build id as the BuildId query-string argument.
        /// </summary>
        public static string BuildUrl(int buildId)
        {
            return BuildMasterSimplePage.BuildUrlBase<AddContainerPage>(SimplePageBase.Arg(nameof(BuildId), buildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId, null);
            // The permission check is scoped to the build's application, so a user can hold this
            // right for one application and lack it for another.
            if (!UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, build.Build.Application_Id))
            {
                this.CloseModalWindow();
                return;
            }

            // Each option uses the qualified name as both text and value, so SelectedValue is the
            // name passed to Containers_CreateContainerAsync.
            var ctlSource = new Select(SDK.GetContainerSources().Select(o => new Option(o.ResourceInfo.QualifiedName, o.ResourceInfo.QualifiedName)));
            // With no sources the form would be unusable, so only the error is rendered and the
            // method returns.
            if (ctlSource.Items.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        "To attach a container to a build, you must first create a container ",
                        new A(ListSecureResourcesPage.BuildUrl(build.Build.Application_Id, null), "secure resource") { Target = "_top" },
                        ". See our ",
                        PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"), 
                        " to learn more "
                    )
                );

                return;
            }

            var txtRepositoryName = new AhTextInput { Required = true };
            var txtTagName = new AhTextInput { Required = true };
            var txtImageDigest = new AhTextInput { Required = true };
            // Hidden until a submit fails.
            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

            var submitButton = new PostBackButtonLink
            {
                InnerText = "Attach Container",
                ClickAsync = async () =>
                {
                    try
                    {
                        // Arguments are repository name, source name, tag, build id and, by name,
                        // the image digest.
                        await DB.Containers_CreateContainerAsync(
                            txtRepositoryName.Value,
                            ctlSource.SelectedValue,
                            txtTagName.Value,
                            this.BuildId,
                            imageDigest: txtImageDigest.Value
                        );

                        // The modal closes only after the create call completes without an
                        // exception.
                        this.CloseModalWindow();
                    }
                    catch (Exception ex)
                    {
                        // The box is never cleared, so each failed attempt adds another paragraph
                        // to the same box.
                        ctlError.Controls.Add(
                            new P("There was an error attaching the container: " + ex.Message)
                        );
                        ctlError.Visible = true;
                    }
                }
            };

            this.MainContent.Add(
                ctlError,
                InfoBox.Info(
                    "Containers should be attached to builds during a deployment execution, but you can manually attach if needed. ",
                    "See our ",
                    PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"),
                    " to learn more "
                ),
                new SlimFormField("Container source:", ctlSource),
                new SlimFormField("Repository name:", txtRepositoryName),
                new SlimFormField("Tag name:", txtTagName),
                new SlimFormField("Image digest (SHA):", txtImageDigest),
                new ActionButtonContainer(
                    submitButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Empty; the privilege check for this page is done in CreateChildControls against the
        /// build's application.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
