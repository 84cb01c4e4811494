/*
 * Lets a permitted user manually attach a package to an existing build from inside a modal window.
 * A source picker feeds chained name and version pickers. On submit, the selected source is looked
 * up. For ProGet-type sources, the name, version and SHA1 hash come from the feed itself. The
 * package is then recorded against the build. A failure keeps the modal open and shows the error
 * message, while an empty source list replaces the whole form with guidance.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Packages;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.BuildMaster.Web.WebApplication.Controls.Packages;
using Privobex.BuildMaster.Web.WebApplication.Pages;
using Privobex.BuildMaster.Web.WebApplication.Pages.SecureResources;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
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
    [CanonicalUrl("/builds/add-package")]
    [PageTitle("Attach Package")]
    internal sealed class AddPackagePage : BuildMasterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Produces the page's canonical URL with the build id as a query-string argument, which is
        /// read back into BuildId when the page loads.
        /// </summary>
        public static string BuildUrl(int buildId)
        {
            return BuildMasterSimplePage.BuildUrlBase<AddPackagePage>(SimplePageBase.Arg(nameof(BuildId), buildId));
        }

        [QueryStringArgument]
        public int BuildId { get; set; }

        protected override void CreateChildControls()
        {
            var build = new BuildModel(this.BuildId, null);
            // The permission is checked against the build's own application, so the build must be
            // loaded first; users without it get the modal closed before any control is created.
            if (!UserContext.Current.CanPerformTask(BuildMasterSecuredTask.Builds_ModifyBuildPackages, null, build.Build.Application_Id))
            {
                this.CloseModalWindow();
                return;
            }

            var ctlSource = new PackageSourcePicker(null, false);
            // Without any source the pickers have nothing to offer, so the page shows a pointer to
            // creating a package secure resource and returns before building the form.
            if (ctlSource.Items.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Error(
                        "To attach a package to a build, you must first create a package ",
                        new A(ListSecureResourcesPage.BuildUrl(build.Build.Application_Id, null), "secure resource") { Target = "_top" },
                        ". See our ",
                        PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"),
                        " to learn more "
                    )
                );

                return;
            }

            // The name picker is bound to the source picker, and the version picker to both, so
            // each choice narrows the next.
            var ctlName = new PackageNamePicker(ctlSource);
            var ctlVersion = new PackageVersionPicker(ctlSource, ctlName);
            var txtHash = new AhTextInput { Placeholder = "automatically compute on save" };

            var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };
            var submitButton = new PostBackButtonLink
            {
                InnerText = "Add Package",
                ClickAsync = async () =>
                {
                    try
                    {
                        string name = ctlName.PackageName;
                        string version = ctlVersion.PackageVersion;
                        byte[] packageHash = null;

                        var source = SDK.GetPackageSources().FirstOrDefault(s => s.ResourceInfo.Id == ctlSource.PackageSourceId);

                        if (source.PackageType == AttachedPackageType.ProGet)
                        {
                            //bit of a hack, but RompPackInfo is the only way we can lookup the hash...
                            var client = new ProGetClient(source, new CredentialResolutionContext(build.Build.Application_Id, null));
                            // Asks the feed for the package's info and overwrites the typed name
                            // and version with the feed's own values, so the stored record matches
                            // the feed; other source types keep a null hash.
                            var rompInfo = await client.GetRompPackInfoAsync(ctlName.PackageName, ctlVersion.PackageVersion);
                            name = rompInfo.Package.FullName.ToString();
                            version = rompInfo.Package.Version.ToString();
                            packageHash = rompInfo.Package.SHA1.ToByteArray();
                        }

                        // The source is stored by its qualified resource name, and the feed type
                        // is mapped from the source's attached package type.
                        await DB.Packages_CreatePackageAsync(
                            name,
                            source.ResourceInfo.QualifiedName,
                            version,
                            this.BuildId,
                            packageHash: packageHash,
                            feedType: PackageTypes.FromAttachedPackageType(source.PackageType)
                        );

                        // Reached only when the lookup and the insert both succeed.
                        this.CloseModalWindow();
                    }
                    catch (Exception ex)
                    {
                        // Appends the message to the hidden error box and reveals it, leaving the
                        // modal open so the user can adjust the fields and retry.
                        ctlError.Controls.Add(
                            new P("There was an error adding the package: " + ex.Message)
                        );
                        ctlError.Visible = true;
                    }
                }
            };

            // The error box is added first so any submit error appears above the form.
            this.MainContent.Add(
                ctlError,
                InfoBox.Info(
                    "Packages should be attached to builds during a deployment execution, but you can manually attach if needed. ",
                    "See our ",
                    PrivobexDocsLink.ContainerAndPackageSources("Container & Package Sources Documentation"),
                    " to learn more "
                ),
                new SlimFormField("Package source:", ctlSource),
                new SlimFormField("Package Name:", ctlName),
                new SlimFormField("Package Version:", ctlVersion),
                new SlimFormField("Package Hash (SHA1):", txtHash),
                new ActionButtonContainer(
                    submitButton,
                    new CloseModalButtonLink()
                )
            );
        }

        /// <summary>
        /// Left empty because the permission check runs in CreateChildControls, once the build's
        /// application is known.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
