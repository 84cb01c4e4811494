/*
 * Renders the detail page for one installed extension. It lists the extension's components grouped
 * by base type, each group as a titled table of name and description, and adds a button that opens
 * the delete-extension modal. ExtensionDetailsTabs is the tab strip this page shares with
 * ExtensionConfigurationVariablesPage. It marks the current page's tab and shows the Configuration
 * tab only when the extension declares configuration variables.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.BuildMaster.Web.WebApplication.Controls;
using Privobex.Extensibility;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.BuildMaster.Web.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/extension")]
    [SecuredTaskRequired(BuildMasterSecuredTask.ManageExtensionsConfiguration)]
    internal sealed class ExtensionDetailsPage : BuildMasterSimplePage
    {
        [QueryStringArgument]
        public string ExtensionName { get; set; }
        
        public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(Arg("ExtensionName", extensionName));

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension";
            // The lookup is case-insensitive, and an unknown name throws before any controls are
            // built.
            var ext = ExtensionsManager.GetExtensions().FirstOrDefault(e => string.Equals(e.Name, this.ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (ext == null)
                throw new InvalidOperationException("Invalid extension name.");

            // Components are grouped case-insensitively by the name of their base type, and the
            // groups are sorted so the sections appear alphabetically. Each group key becomes its
            // section heading.
            var typeGroups = ext.AllComponents.GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key);

            var mainContent = new ContentContainer();
            mainContent.Controls.Add(new ExtensionDetailsTabs(ext, ExtensionDetailsTabs.SelectedTab.Components));
            foreach (var typeGroup in typeGroups)
            {
                // Each row is labelled with AH.CoalesceString of the component's Name and its type
                // name, and rows are sorted by that label. A null description renders as an empty
                // cell.
                var typeTable = new StyledTable(
                    from c in typeGroup
                    let name = AH.CoalesceString(c.Name, c.ComponentType.Name)
                    orderby name
                    select new StyledTableRow(name, c.Description ?? string.Empty)
                );

                mainContent.Controls.Add(new TitledContainer(typeGroup.Key, typeTable));
            }

            // The delete page opens in a modal, keyed by the extension name from the query string.
            mainContent.Controls.Add(new ActionButtonContainer(new OpenModalButtonLink(DeleteExtensionPage.BuildUrl(this.ExtensionName), "Delete Extension") {
                Classes = { "button", "solid", "red" }
            }));

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb { { "Administration", AdministrationOverviewPage.BuildUrl() }, { "Extensions", ExtensionsOverviewPage.BuildUrl() } },
                        new H1(this.Title)
                    )
                ),
                mainContent
            );
        }

        internal sealed class ExtensionDetailsTabs : Div
        {
            public ExtensionDetailsTabs(PrivobexExtension extension, SelectedTab selectedTab)
            {
                // A tab is selected when its enum value equals selectedTab. The Configuration tab
                // is hidden when GetExtensionVariables returns nothing, so extensions without
                // declared variables show only Components.
                this.Controls.Add(
                    new UnderlinedTabs(
                        new Tab(new A(ExtensionDetailsPage.BuildUrl(extension.Name), "Components"), selectedTab == SelectedTab.Components),
                        new Tab(new A(ExtensionConfigurationVariablesPage.BuildUrl(extension.Name), "Configuration"), selectedTab == SelectedTab.Configuration) { Visible = ExtensionConfigurationVariable.GetExtensionVariables(extension.Name).Any() }
                    )
                );
            }
            /// <summary>
            /// Only Components and Configuration correspond to a tab, so passing
            /// LegacyConfigurationProfiles leaves both tabs unselected.
            /// </summary>
            public enum SelectedTab
            {
                Components,
                Configuration,
                LegacyConfigurationProfiles
            }
        }
    }
}
