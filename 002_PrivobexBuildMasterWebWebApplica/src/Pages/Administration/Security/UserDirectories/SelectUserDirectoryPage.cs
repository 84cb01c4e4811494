/*
 * Shows a modal pick list for switching the active user directory, available to holders of the
 * security-settings task. Every stored directory record is instantiated; a record that fails to
 * instantiate keeps a null instance, and its item shows an error text instead of a description.
 * Each item links to the change page for that directory, and the active one is hidden. An info box
 * warns Express installs that only the built-in directory is supported, and otherwise names the
 * current directory or the member directories of a hybrid one.
 */
using System.Linq;
using System.Web;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Extensions.UserDirectories;
using Privobex.BuildMaster.Licensing;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Security.UserDirectories
{
    [SecuredTaskRequired(BuildMasterSecuredTask.AccessSecuritySettings)]
    [PageTitle("Change User Directory")]
    [ModalPage(MinimumWidth = 640, MinimumHeight = 350)]
    [CanonicalUrl("/administration/security/select-directory")]
    internal sealed class SelectUserDirectoryPage : BuildMasterSimplePage
    {
        public static string BuildUrl() => HttpArgumentProvider.BuildUrl<SelectUserDirectoryPage>();
        protected override void CreateChildControls()
        {
            // Read once so the active directory's pick-list item can be hidden.
            var activeDirectoryId = BuildMasterConfig.Web.UserDirectoryId;

            // True whenever the result is not exactly true, including when there is no current
            // license at all.
            var isExpress = LicensingInformation.Current?.LicenseKey.Ldap != true;
            var productName = "BuildMaster";

            var directories = DB.UserDirectories_GetDirectories()
                .Select(info =>
                {
                    UserDirectory directory = null;
                    // The empty catch leaves the instance null for any exception, so one broken
                    // directory record does not stop the page from rendering.
                    try
                    {
                        directory = Factory.CreateUserDirectory(info);
                    }
                    catch
                    {
                    }

                    return new { info, instance = directory };
                })
                .ToArray();

            // Items for every directory are built, but the active one is marked invisible, so only
            // alternatives can be picked.
            var items = directories.Select(d => new PickListItem(ChangeUserDirectoryPage.BuildUrl(d.info.UserDirectory_Id), d.info.UserDirectory_Name, d.instance?.GetDescription().ToString() ?? "Error deserializing description")
            {
                Visible = d.info.UserDirectory_Id != activeDirectoryId
            });

            // Null when no stored record has the configured ID.
            var currentDirectory = directories.FirstOrDefault(d => d.info.UserDirectory_Id == BuildMasterConfig.Web.UserDirectoryId)?.info;

            InfoBox infoBox;

            if (isExpress)
            {
                infoBox = new InfoBox(
                    InfoBoxType.Warning,
                    new P($"{productName} Express only supports the built in user directory.")
                );
            }
            else
            {
                // Creates the current directory again only to test whether it is a hybrid that
                // combines several directories.
                if (Factory.CreateUserDirectory(currentDirectory) is HybridUserDirectory hybrid)
                {
                    // Each member ID maps to its record's name, or "(unknown)" when no record has
                    // that ID; IDs 1 and 7 with only 1 stored give that record's name followed by
                    // "(unknown)".
                    var directoryNames = hybrid.DirectoryIDs.Select(id => directories.FirstOrDefault(d => d.info.UserDirectory_Id == id)?.info.UserDirectory_Name ?? "(unknown)");
                    infoBox = new InfoBox(
                        InfoBoxType.Information,
                        new P($"{productName} is currently using multiple user directories: {string.Join(", ", directoryNames)}")
                    );
                }
                else
                {
                    infoBox = new InfoBox(
                        InfoBoxType.Information,
                        new P($"{productName} is currently using the {currentDirectory.UserDirectory_Name} user directory."),
                        new P("Note you can combine user multiple directories under ", new A(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Target = "_top"}, ".")
                    );
                }
            }

            this.MainContent.Add(
                infoBox,
                new PickList(items),
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ManageUserDirectoriesPage.BuildUrl(), "Advanced") { Class = "button solid grey", Target = "_top" }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
    }
}
